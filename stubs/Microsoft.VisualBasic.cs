// Stand-in for the Visual Basic runtime (Microsoft.VisualBasic.dll), which Debian's Mono lacks:
// only the members that RDS_Updater calls, with Visual Basic's behaviour (1-based positions, Nothing as "").
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyVersion("10.0.0.0")]

namespace Microsoft.VisualBasic
{
    public enum CompareMethod { Binary = 0, Text = 1 }
    public enum MsgBoxStyle { OkOnly = 0 }
    public enum MsgBoxResult { Ok = 1 }

    public sealed class Constants
    {
        public const CompareMethod vbBinaryCompare = CompareMethod.Binary;
    }

    public sealed class Strings
    {
        public static string Mid(string str, int Start)
        {
            if (str == null) return null;
            return Start > str.Length ? "" : str.Substring(Start - 1);
        }

        public static int InStr(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
        {
            if (string.IsNullOrEmpty(String1)) return 0;
            if (string.IsNullOrEmpty(String2)) return 1;
            return String1.IndexOf(String2, Compare == CompareMethod.Text ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal) + 1;
        }
    }

    public sealed class Interaction
    {
        public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons = MsgBoxStyle.OkOnly, object Title = null)
        {
            var caption = Title == null ? Assembly.GetEntryAssembly().GetName().Name : Title.ToString();
            return (MsgBoxResult)MessageBox.Show(Prompt == null ? "" : Prompt.ToString(), caption, (MessageBoxButtons)((int)Buttons & 7));
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public sealed class Conversions
    {
        public static char ToChar(string Value)
        {
            return string.IsNullOrEmpty(Value) ? '\0' : Value[0];
        }
    }
}

namespace Microsoft.VisualBasic.ApplicationServices
{
    public class AssemblyInfo
    {
        private readonly Assembly assembly;

        public AssemblyInfo(Assembly currentAssembly)
        {
            assembly = currentAssembly;
        }

        public string DirectoryPath
        {
            get { return Path.GetDirectoryName(assembly.Location); }
        }
    }

    public class ApplicationBase
    {
        /// <summary>
        /// This returns a new AssemblyInfo on every call, with no fallback when there is no entry
        /// assembly; Visual Basic's ApplicationBase caches one and falls back to the calling
        /// assembly.
        /// </summary>
        public AssemblyInfo Info
        {
            get { return new AssemblyInfo(Assembly.GetEntryAssembly()); }
        }
    }

    public class ConsoleApplicationBase : ApplicationBase
    {
    }
}
