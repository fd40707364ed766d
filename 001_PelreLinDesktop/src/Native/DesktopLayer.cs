using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PelreLin.Desktop.Native;

/// <summary>
/// Keeps a window on the desktop layer: owned by the desktop (Progman) so it survives Win+D, out of
/// Alt+Tab, and at the bottom of the z-order. Repeated calls are harmless.
/// </summary>
public static class DesktopLayer
{
    private const int GwlExStyle = -20;
    private const int GwlpHwndParent = -8;
    private const long WsExToolWindow = 0x80;
    private const long WsExAppWindow = 0x40000;
    private static readonly IntPtr HwndBottom = new(1);
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;

    public static bool TryPinFence(Window w)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero)
                return false;
            var progman = FindWindow("Progman", null);
            if (progman != IntPtr.Zero && GetWindowLongPtr(hwnd, GwlpHwndParent) != progman)
                SetWindowLongPtr(hwnd, GwlpHwndParent, progman);
            var ex = (long)GetWindowLongPtr(hwnd, GwlExStyle);
            var wanted = (ex | WsExToolWindow) & ~WsExAppWindow;
            if (wanted != ex)
                SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(wanted));
            return SetWindowPos(hwnd, HwndBottom, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        }
        catch
        {
            return false;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
}
