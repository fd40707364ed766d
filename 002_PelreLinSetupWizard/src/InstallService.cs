using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelreLin.SetupWizard;

/// <summary>
/// The wizard's install and uninstall work: copying or running the installer, the per-user
/// registry records, shortcuts and autostart. Registry and shortcut steps are best effort.
/// </summary>
internal static class InstallService
{
    private const string AppKeyPath = @"Software\" + SetupPaths.ProductName;
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + SetupPaths.ProductName;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = SetupPaths.ProductName;

    private static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SetupPaths.ProductName + ".lnk");

    private static string StartMenuDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), SetupPaths.ProductName);

    public static async Task RunSilentNsisAsync(
        string setupExe, string installDir, bool desktopShortcut, bool autostart, IProgress<double> progress)
    {
        // NSIS wants /D last and unquoted, even when the path has spaces.
        // Shell execute, so a setup whose manifest asks for elevation gets the UAC prompt.
        var psi = new ProcessStartInfo(setupExe, "/S /D=" + installDir) { UseShellExecute = true };
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException(WizardStrings.CannotStartSetup);

        // Silent NSIS reports nothing, so the bar creeps towards 95 while it runs.
        double shown = 0;
        progress.Report(shown);
        while (!process.HasExited)
        {
            shown += (95 - shown) * 0.05;
            progress.Report(shown);
            await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(200)).ConfigureAwait(false);
        }
        await process.WaitForExitAsync().ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(string.Format(WizardStrings.InstallExitCodeFmt, process.ExitCode));

        ApplyShortcutAndAutostart(installDir, desktopShortcut, autostart);
        progress.Report(100);
    }

    public static async Task CopyInstallAsync(
        string payloadDir, string installDir, bool desktopShortcut, bool autostart, bool startMenu,
        string version, IProgress<double> progress)
    {
        if (!File.Exists(Path.Combine(payloadDir, SetupPaths.ExeName)))
            throw new FileNotFoundException(string.Format(WizardStrings.MissingExeFmt, SetupPaths.ExeName));

        await Task.Run(() =>
        {
            var source = Path.GetFullPath(payloadDir);
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            long total = 0;
            foreach (var f in files) total += new FileInfo(f).Length;
            long done = 0;
            progress.Report(0);
            Directory.CreateDirectory(installDir);
            foreach (var file in files)
            {
                var target = Path.Combine(installDir, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
                done += new FileInfo(file).Length;
                progress.Report(total == 0 ? 100 : done * 100.0 / total);
            }
        }).ConfigureAwait(false);

        var exe = Path.Combine(installDir, SetupPaths.ExeName);
        var wizard = Path.Combine(installDir, Path.GetFileName(Environment.ProcessPath ?? "PelreLin.SetupWizard.exe"));
        try
        {
            using var app = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppKeyPath);
            app.SetValue("InstallLocation", installDir);
            app.SetValue("Version", version);
            using var un = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
            un.SetValue("DisplayName", SetupPaths.ProductName);
            un.SetValue("DisplayVersion", version);
            un.SetValue("InstallLocation", installDir);
            un.SetValue("DisplayIcon", exe);
            un.SetValue("UninstallString", $"\"{wizard}\" /uninstall \"{installDir}\"");
        }
        catch { /* ignore */ }

        if (startMenu)
        {
            try
            {
                Directory.CreateDirectory(StartMenuDir);
                CreateShortcut(Path.Combine(StartMenuDir, SetupPaths.ProductName + ".lnk"), exe, "", installDir);
                CreateShortcut(
                    Path.Combine(StartMenuDir, string.Format(WizardStrings.UninstallShortcut, SetupPaths.ProductName) + ".lnk"),
                    wizard, $"/uninstall \"{installDir}\"", installDir);
            }
            catch { /* ignore */ }
        }

        ApplyShortcutAndAutostart(installDir, desktopShortcut, autostart);
        progress.Report(100);
    }

    public static async Task UninstallAsync(
        string installDir, bool removeShortcuts, bool removeUserData, bool removeAutostart,
        IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        var failed = new List<string>();
        await Task.Run(() =>
        {
            // The running wizard cannot delete its own exe, nor its own loaded assembly (the
            // published wizard is framework-dependent, so its dll sits beside the exe).
            var self = new[] { Environment.ProcessPath, typeof(InstallService).Assembly.Location }
                .Where(p => !string.IsNullOrEmpty(p)).Select(p => Path.GetFullPath(p!)).ToList();
            var files = Directory.Exists(installDir)
                ? Directory.GetFiles(installDir, "*", SearchOption.AllDirectories)
                : Array.Empty<string>();
            progress?.Report(0);
            for (int i = 0; i < files.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (self.Any(p => string.Equals(Path.GetFullPath(files[i]), p, StringComparison.OrdinalIgnoreCase)))
                    continue;
                try { File.Delete(files[i]); }
                catch { failed.Add(files[i]); }
                progress?.Report((i + 1) * 80.0 / files.Length);
            }
            if (Directory.Exists(installDir))
            {
                var dirs = Directory.GetDirectories(installDir, "*", SearchOption.AllDirectories);
                Array.Sort(dirs, (a, b) => b.Length.CompareTo(a.Length));
                foreach (var dir in dirs)
                    TryDeleteEmptyDir(dir);
                TryDeleteEmptyDir(installDir);
            }

            if (removeShortcuts)
            {
                try { if (File.Exists(DesktopShortcutPath)) File.Delete(DesktopShortcutPath); }
                catch { failed.Add(DesktopShortcutPath); }
                try { if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true); }
                catch { failed.Add(StartMenuDir); }
            }
            progress?.Report(85);

            try
            {
                if (removeAutostart)
                {
                    using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
                    run?.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(AppKeyPath, throwOnMissingSubKey: false);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            }
            catch { /* ignore */ }
            progress?.Report(90);

            if (removeUserData)
            {
                foreach (var dir in new[] { SetupPaths.AppDataDir, SetupPaths.LocalAppDataDir })
                {
                    try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                    catch { failed.Add(dir); }
                }
            }
            progress?.Report(100);
        }, cancellationToken).ConfigureAwait(false);

        if (failed.Count > 0)
            throw new IOException(string.Join("\n", failed));

        void TryDeleteEmptyDir(string dir)
        {
            try
            {
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
            }
            catch { failed.Add(dir); }
        }
    }

    public static void LaunchApp(string installDir)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(installDir, SetupPaths.ExeName))
            {
                UseShellExecute = true,
                WorkingDirectory = installDir
            });
        }
        catch { /* ignore */ }
    }

    private static void ApplyShortcutAndAutostart(string installDir, bool desktopShortcut, bool autostart)
    {
        var exe = Path.Combine(installDir, SetupPaths.ExeName);
        if (desktopShortcut)
        {
            try { CreateShortcut(DesktopShortcutPath, exe, "", installDir); }
            catch { /* ignore */ }
        }
        if (autostart)
        {
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
                run.SetValue(RunValueName, $"\"{exe}\"");
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>Writes a .lnk through the WScript.Shell COM object.</summary>
    private static void CreateShortcut(string lnkPath, string target, string arguments, string workingDir)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("WScript.Shell");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(lnkPath);
        link.TargetPath = target;
        link.Arguments = arguments;
        link.WorkingDirectory = workingDir;
        link.IconLocation = target + ",0";
        link.Save();
    }
}
