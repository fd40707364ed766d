using Microsoft.Win32;

namespace PelreLin.Desktop.Fences;

/// <summary>
/// The Explorer desktop right-click entry 「桌面整理拆分」 that starts the program with
/// <c>--desktop-organize</c> (HKCU\Software\Classes\DesktopBackground\Shell).
/// </summary>
public static class DesktopShellOrganizeMenu
{
    private const string KeyPath = @"Software\Classes\DesktopBackground\Shell\PelreLinDesktopOrganize";

    /// <summary>Writes or removes the entry; throws when the registry refuses.</summary>
    public static void SetMenuVisible(bool visible, string exePath)
    {
        if (!visible)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("MUIVerb", "桌面整理拆分");
        key.SetValue("Icon", $"\"{exePath}\",0");
        using var command = key.CreateSubKey("command");
        command.SetValue(null, $"\"{exePath}\" --desktop-organize");
    }

    /// <summary>At every start: brings the entry in line with the setting for the current exe. Never throws.</summary>
    public static void SyncEnableKey(bool enabled)
    {
        try
        {
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PelreLin.Desktop.exe");
            SetMenuVisible(enabled, exe);
        }
        catch { /* best effort */ }
    }

    public static void RegisterShellExtension() =>
        SetMenuVisible(true, Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PelreLin.Desktop.exe"));

    public static void Unregister() => SetMenuVisible(false, "");

    /// <summary>
    /// The Windows 11 top-level entry needs a packaged shell extension that is not part of this
    /// repository, so it is never installed.
    /// </summary>
    public static bool IsWin11PackageInstalled() => false;
}
