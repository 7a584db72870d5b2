// Stand-in for RDS Shadow, the program that RDS_Updater updates: an empty window titled "RDS Shadow".
// stubs/build gives it its file version.
using System;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyTitle("RDS Shadow")]

static class RDSShadow
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "RDS Shadow" });
    }
}
