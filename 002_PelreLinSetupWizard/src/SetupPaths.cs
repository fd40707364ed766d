/*
 * Holds the product constants and works out folders. The default install location is under the
 * user's local application data, in `Programs\PelreLin`. `ResolveInstalledDir` finds an existing
 * install for uninstalling. `ResolvePayloadDir` tells whether the wizard sits beside the app
 * executable it can copy.
 */
using System;
using System.IO;

namespace PelreLin.SetupWizard;

internal static class SetupPaths
{
    public const string ProductName = "PelreLin";
    public const string ExeName = "PelreLin.Desktop.exe";
    public const string Version = "0.1.0";

    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", ProductName);

    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

    public static string LocalAppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);

    /// <summary>
    /// Checks in order: the hint if that directory exists, then `InstallLocation` under the current
    /// user's `Software\PelreLin` key if that directory exists, then the default folder if it
    /// exists, then the wizard's own folder if it holds the executable. Failing all of these it
    /// returns the default folder even though that folder is missing, so no path here returns null.
    /// </summary>
    public static string? ResolveInstalledDir(string? hint)
    {
        if (!string.IsNullOrWhiteSpace(hint) && Directory.Exists(hint)) return hint;
        try
        {
            // Any registry error is swallowed and the search moves on.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"Software\{ProductName}");
            if (key?.GetValue("InstallLocation") is string loc && Directory.Exists(loc)) return loc;
        }
        catch { /* ignore */ }

        if (Directory.Exists(DefaultInstallDir)) return DefaultInstallDir;
        // Trims the trailing separator that `BaseDirectory` carries, so the returned folder has
        // none.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (File.Exists(Path.Combine(dir, ExeName))) return dir;
        return DefaultInstallDir;
    }

    public static string? ResolvePayloadDir()
    {
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return File.Exists(Path.Combine(dir, ExeName)) ? dir : null;
    }
}
