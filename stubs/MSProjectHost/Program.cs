// Example host for the EVTAREL Scheduler add-in over the MS Project stand-in (not MS Project): it
// does the host's part and no more — opens the project file named on the command line, creates the
// add-in, runs its startup, and shows the project's table and the ribbon's buttons in a window.
using System;
using System.IO;
using System.Windows.Forms;
using EVTAREL.Scheduler;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Office.Tools;

namespace MSProjectHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: MSProjectHost.exe <project file (.xml)>");
                return 2;
            }

            var app = new ApplicationClass();
            app.FileOpenEx(args[0]);
            var addIn = new ThisAddIn(new HostFactory(), app);
            System.Windows.Forms.Application.Run(new HostForm(app, addIn));
            return 0;
        }
    }
}
