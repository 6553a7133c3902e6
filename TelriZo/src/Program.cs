using System;
using System.Globalization;
using System.Windows.Forms;

namespace TelriZo
{
    static class Program
    {
        /// <summary>
        /// Starts logging, then runs the message loop with the TrayServer: only its tray icon shows,
        /// the form itself is never shown.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Logger.Initialize(args);
            if (Logger.BeatsCreationLogging())
            {
                PelneZa.PelneZa.SetLoggingCallback(Logger.BCLoggingCallback);
            }

            string cultureName = CultureInfo.CurrentUICulture.Name;
            if (cultureName.Length == 0)
            {
                cultureName = "en-US";
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (TrayServer trayServer = new TrayServer(cultureName))
            {
                Application.Run(new ApplicationContext());
            }
        }
    }
}
