/*
 * Routes the wizard's command-line arguments to one of three paths: a silent uninstall that runs
 * with no window and exits with code 0 or 1, an uninstall window, or an install window. The
 * install window gets the first existing .exe argument, and both uninstall paths use the first
 * existing directory argument. Startup failures and unhandled dispatcher exceptions both show a
 * message box and shut down with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PelreLin.SetupWizard
{
    public partial class App : Application
    {
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                string[] args = e.Args;
                bool uninstall = args.Any(a =>
                    a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
                bool silent = args.Any(a =>
                    a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

                if (uninstall && silent)
                {
                    // User data is kept by default and /KEEP=0 or /RemoveUserData clears that, but
                    // /KEEP=1 below wins over both, so "/KEEP=0 /KEEP=1" keeps the data.
                    bool keepUserData = !args.Any(a =>
                        a.Equals("/KEEP=0", StringComparison.OrdinalIgnoreCase) ||
                        a.Equals("/RemoveUserData", StringComparison.OrdinalIgnoreCase));
                    if (args.Any(a => a.Equals("/KEEP=1", StringComparison.OrdinalIgnoreCase)))
                    {
                        keepUserData = true;
                    }

                    // Falls back to the default install directory whenever resolving the parsed
                    // directory gives null, including when no directory argument was found.
                    string installDir = SetupPaths.ResolveInstalledDir(ParseInstallDir(args)) ?? SetupPaths.DefaultInstallDir;
                    try
                    {
                        // The removal flag passed here is the negation of keepUserData, and any
                        // exception from the uninstall becomes exit code 1.
                        await InstallService.UninstallAsync(installDir, true, !keepUserData, true, null, CancellationToken.None);
                        Shutdown(0);
                    }
                    catch
                    {
                        Shutdown(1);
                    }
                    return;
                }

                Window window;
                if (!uninstall)
                {
                    window = new InstallWindow(ParseSetupExe(args));
                }
                else
                {
                    window = new UninstallWindow(ParseInstallDir(args));
                }

                MainWindow = window;
                // Ties the application's lifetime to the wizard window, and Shutdown() with no
                // argument exits with code 0.
                window.Closed += (_, _) => Shutdown();
                window.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(WizardStrings.WizardStartFailedFmt, ex.Message), SetupPaths.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(string.Format(WizardStrings.WizardErrorFmt, e.Exception.Message), SetupPaths.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops WPF's default crash, so the explicit Shutdown(1)
            // sets the exit code.
            e.Handled = true;
            Shutdown(1);
        }

        private static string ParseSetupExe(string[] args)
        {
            foreach (string arg in args)
            {
                // Arguments starting with / or - are treated as switches and skipped; the first
                // existing .exe path is returned as a full path, or null if there is none.
                if (!arg.StartsWith('/') && !arg.StartsWith('-') &&
                    arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
                {
                    return Path.GetFullPath(arg);
                }
            }
            return null;
        }

        private static string ParseInstallDir(string[] args)
        {
            foreach (string arg in args)
            {
                // Uses the same switch rule as ParseSetupExe but accepts any existing directory.
                if (!arg.StartsWith('/') && !arg.StartsWith('-') && Directory.Exists(arg))
                {
                    return Path.GetFullPath(arg);
                }
            }
            return null;
        }
    }
}
