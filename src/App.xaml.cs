using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace GameLauncher
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1. Catch UI Thread Exceptions (XAML, UI Freezes)
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // 2. Catch Background Thread & Fatal Runtime Exceptions
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// Setting Handled keeps the dispatcher running after a UI-thread exception; without it WPF
        /// ends the process once this handler returns.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogAndShowCrash("UI Thread Error", e.Exception);

            // Mark as handled so the app doesn't completely close, 
            // allowing the user to see the error dialog box instead.
            e.Handled = true;
        }

        /// <summary>
        /// This event cannot be cancelled, so the process still terminates afterwards. An
        /// ExceptionObject that is not an Exception is neither logged nor shown.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                LogAndShowCrash("Fatal Runtime Error", ex);
            }
        }

        private static void LogAndShowCrash(string title, Exception ex)
        {
            // Define path to save log file right next to the EXE
            string crashLogPath = Path.Combine(
                Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, 
                "launcher_crash.log");

            // WriteAllText replaces the file, so only the latest crash is kept. The timestamp is
            // UTC, formatted with the current culture.
            string logContent = $"[{DateTime.UtcNow}] {title}:{Environment.NewLine}{ex}";

            try
            {
                File.WriteAllText(crashLogPath, logContent);
            }
            catch
            {
                // Silently ignore write failure if disk is locked/full
            }

            // Immediately show a popup dialog so you can see the actual error on your monitor
            MessageBox.Show(
                $"{ex.Message}\n\nCheck launcher_crash.log for full details.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
