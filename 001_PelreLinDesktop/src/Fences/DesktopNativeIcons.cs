/*
 * Hides or shows the desktop icons by toggling the visibility of the SysListView32 window under
 * the shell's SHELLDLL_DefView, and mirrors the choice into the current user's Explorer HideIcons
 * registry value. IsHidden reads the window's visibility when the window is found and falls back
 * to the registry otherwise. SetHidden changes the window first, then writes the registry, and
 * throws if no window was found. EnsureVisibleOnExit adds a best-effort restore on top of both.
 * Window lookup goes through FindDesktopListView, which keeps the last handle in shared static
 * fields for a short time.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PelreLin.Desktop.Fences;

/// <summary>
/// Win32 桌面原生图标隐藏：直接显隐桌面 SysListView32，并同步 Explorer 的 HideIcons 设置。
/// </summary>
public static class DesktopNativeIcons
{
    private const string AdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const int SwHide = 0;
    private const int SwShow = 5;

    /// <summary>
    /// Last list-view handle and the UTC time it was found; it is reused only while it is nonzero,
    /// younger than CacheTtl and still a live window.
    /// </summary>
    private static IntPtr _cachedList;
    private static DateTime _cacheUtc = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(2);

    public static bool IsHidden()
    {
        try
        {
            // The registry value is consulted only when no list view can be found; a found
            // window's visibility decides the answer.
            var list = FindDesktopListView();
            if (list != IntPtr.Zero)
                return !IsWindowVisible(list);

            using var key = Registry.CurrentUser.OpenSubKey(AdvancedKey);
            return key?.GetValue("HideIcons") is int hi && hi != 0;
        }
        catch
        {
            // Any failure, including registry access, reports the icons as visible.
            return false;
        }
    }

    public static void SetHidden(bool hide)
    {
        var list = FindDesktopListView();
        if (list != IntPtr.Zero)
        {
            // ShowWindow is called only when the current visibility differs from the request, so
            // repeated calls leave the window untouched.
            var visible = IsWindowVisible(list);
            if (hide && visible)
                ShowWindow(list, SwHide);
            else if (!hide && !visible)
                ShowWindow(list, SwShow);
        }

        // The registry is written whether or not the window was found, so HideIcons reflects the
        // request even when the error below is thrown.
        using var key = Registry.CurrentUser.CreateSubKey(AdvancedKey)
            ?? throw new InvalidOperationException("无法写入 Explorer Advanced");
        key.SetValue("HideIcons", hide ? 1 : 0, RegistryValueKind.DWord);

        if (list == IntPtr.Zero)
        {
            // A failure of the shell notification is ignored, so callers get the
            // InvalidOperationException about the missing icon layer instead.
            try { SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero); } catch { }
            throw new InvalidOperationException("找不到桌面图标层，请稍后重试或重启资源管理器");
        }
    }

    /// <summary>功能退出时恢复原生桌面图标（异常兜底 ShowWindow）。</summary>
    public static void EnsureVisibleOnExit()
    {
        try
        {
            // Already visible means there is nothing to restore; IsHidden itself catches its own
            // exceptions.
            if (!IsHidden()) return;
            SetHidden(false);
        }
        catch
        {
            // Reached when SetHidden threw, for example because the list view could not be found;
            // it repeats the show and the registry reset one by one and ignores any further
            // errors.
            try
            {
                var list = FindDesktopListView();
                if (list != IntPtr.Zero) ShowWindow(list, SwShow);
                using var key = Registry.CurrentUser.CreateSubKey(AdvancedKey);
                key?.SetValue("HideIcons", 0, RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>FindWindow Progman/WorkerW + FindWindowEx SysListView32，结果短时缓存。</summary>
    private static IntPtr FindDesktopListView()
    {
        // Example: a handle found at time T is returned as-is for calls before T plus 2 s; after
        // that, or once IsWindow reports it gone, the lookup runs again.
        if (_cachedList != IntPtr.Zero && DateTime.UtcNow - _cacheUtc < CacheTtl && IsWindow(_cachedList))
            return _cachedList;

        var shellView = FindShellDefView();
        if (shellView == IntPtr.Zero)
        {
            // The time is not stamped on a miss, and a zero handle never passes the cache check,
            // so the next call searches again.
            _cachedList = IntPtr.Zero;
            return IntPtr.Zero;
        }

        // Prefers the child titled "FolderView" and falls back to the first SysListView32 child
        // with any title.
        var list = FindWindowEx(shellView, IntPtr.Zero, "SysListView32", "FolderView");
        if (list == IntPtr.Zero)
            list = FindWindowEx(shellView, IntPtr.Zero, "SysListView32", null);

        // A zero result is stored too, but the nonzero check above keeps it from counting as a
        // cache hit.
        _cachedList = list;
        _cacheUtc = DateTime.UtcNow;
        return list;
    }

    private static IntPtr FindShellDefView()
    {
        // Progman is checked first; top-level WorkerW windows are searched only when Progman has
        // no SHELLDLL_DefView child.
        var progman = FindWindow("Progman", null);
        if (progman != IntPtr.Zero)
        {
            var v = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (v != IntPtr.Zero) return v;
        }

        var found = IntPtr.Zero;
        // Returning false from the callback stops enumeration at the first WorkerW that owns a
        // SHELLDLL_DefView; if none does, found stays zero.
        EnumWindows((hwnd, _) =>
        {
            if (GetClass(hwnd) != "WorkerW") return true;
            var v = FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (v != IntPtr.Zero)
            {
                found = v;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static string GetClass(IntPtr hwnd)
    {
        // GetClassName writes at most Capacity characters, including the terminator, into this
        // buffer.
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);
}
