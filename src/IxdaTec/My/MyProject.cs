// The part of the My namespace that the Visual Basic compiler generates for a console program.
using Microsoft.VisualBasic.ApplicationServices;

namespace RDS_Updater.My
{
    internal static class MyProject
    {
        /// <summary>
        /// Created once, the first time MyProject is used, and then shared by every caller of
        /// MyProject.Application.
        /// </summary>
        internal static ConsoleApplicationBase Application { get; } = new ConsoleApplicationBase();
    }
}
