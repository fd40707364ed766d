/*
 * Turns a Win32 system-wide hotkey into a .NET event for a WPF window. TryRegister makes sure the
 * window has a native handle, hooks its message loop, and registers the key combination. WndProc
 * then raises Pressed for each WM_HOTKEY message carrying this instance's id. Dispose removes the
 * hook and unregisters the key, so call it after TryRegister once the hotkey is no longer needed.
 */
using System.Windows;
using System.Windows.Interop;

namespace PelreLin.Desktop.Orb;

/// <summary>Registers a system-wide hotkey (default Ctrl+Shift+A).</summary>
internal sealed class GlobalHotkey : IDisposable
{
    /// <summary>
    /// Several instances can share one window, because WndProc reacts only to messages whose id
    /// matches its own.
    /// </summary>
    public const int OrbHotkeyId = 0xA10B;
    public const int CaptureHotkeyId = 0xA10C;
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;
    public const uint VkA = 0x41;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly Window _window;
    private readonly int _id;
    private readonly uint _modifiers;
    private readonly uint _vk;
    private HwndSource? _source;
    private bool _registered;

    public event Action? Pressed;

    /// <summary>
    /// The defaults give Ctrl+Shift+A without key repeat.
    /// </summary>
    public GlobalHotkey(Window window, int id = OrbHotkeyId, uint modifiers = ModControl | ModShift | ModNoRepeat, uint vk = VkA)
    {
        _window = window;
        _id = id;
        _modifiers = modifiers;
        _vk = vk;
    }

    public bool TryRegister()
    {
        var helper = new WindowInteropHelper(_window);
        // This creates the native window even if it has not been shown yet, so registration can
        // happen before Show.
        helper.EnsureHandle();
        _source = HwndSource.FromHwnd(helper.Handle);
        if (_source is null)
            return false;
        // The hook stays attached even when RegisterHotKey returns false, until Dispose removes
        // it.
        _source.AddHook(WndProc);
        _registered = RegisterHotKey(helper.Handle, _id, _modifiers, _vk);
        return _registered;
    }

    public void Dispose()
    {
        if (_source is not null)
        {
            _source.RemoveHook(WndProc);
            if (_registered)
            {
                var helper = new WindowInteropHelper(_window);
                // Unregistering is skipped once the window no longer has a native handle.
                if (helper.Handle != IntPtr.Zero)
                    _ = UnregisterHotKey(helper.Handle, _id);
            }
            _source = null;
            _registered = false;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == _id)
        {
            Pressed?.Invoke();
            // Other messages leave handled false, so WPF processes them as usual.
            handled = true;
        }
        return IntPtr.Zero;
    }
}
