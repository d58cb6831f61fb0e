/*
 * Runs the program with no main window. A ProcessIcon is displayed, Windows Forms thread
 * exceptions go to its handler, and Application.Run loops until the application exits, after which
 * the icon is disposed.
 */
using System;
using System.Windows.Forms;

namespace PortalPluginsManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (ProcessIcon pi = new ProcessIcon())
            {
                Application.ThreadException += pi.UnhandledThreadExceptionHandler;
                pi.Display();
                Application.Run();
            }
        }
    }
}
