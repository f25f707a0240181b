/*
 * Starts a WPF application on an STA thread with a main window that begins fully transparent, and
 * shuts the application down when that window closes.
 */
using System;
using System.Windows;
using ShellFrame.UI;

namespace ShellFrame
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new Application
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose
            };

            var mainWindow = new MainWindow
            {
                Opacity = 0
            };

            app.Run(mainWindow);
        }
    }
}
