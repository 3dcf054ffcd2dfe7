/*
 * Starts the WinForms application: sets up FSLib's thread-exception form, shows the start screen,
 * and then runs the main form.
 */
using System;
using System.Windows.Forms;

namespace UniversalPackageBuilder
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            FSLib.Windows.Dialogs.ThreadException.SettingUpForm();

            StartScreen splash = new StartScreen();
            splash.AutoClose = true;
            // ShowDialog blocks, so the main form starts only after the splash screen has closed.
            splash.ShowDialog();

            Application.Run(new MainForm());
        }
    }

    
}
