using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelreLin.Desktop.Fences;

/// <summary>
/// A low-level keyboard hook: two presses of Space (no Ctrl/Alt/Win) within the double-click time
/// while the desktop or a fence is in front raise <see cref="DoubleTapped"/>. The key is always
/// passed on.
/// </summary>
public sealed class DoubleSpaceFenceHotkey : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const int VkSpace = 0x20, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;

    private readonly Dispatcher _dispatcher;
    private readonly Func<IntPtr, bool> _isFenceWindow;
    // Kept in a field so the garbage collector never frees the delegate the hook calls.
    private readonly HookProc _proc;
    private IntPtr _hook;
    private bool _spaceDown;
    private long _lastTapTicks;

    public DoubleSpaceFenceHotkey(Dispatcher dispatcher, Func<IntPtr, bool> isFenceWindow)
    {
        _dispatcher = dispatcher;
        _isFenceWindow = isFenceWindow;
        _proc = OnKey;
    }

    public event Action? DoubleTapped;

    public bool TryStart()
    {
        if (_hook != IntPtr.Zero)
            return true;
        try
        {
            using var module = Process.GetCurrentProcess().MainModule;
            _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
        }
        catch
        {
            _hook = IntPtr.Zero;
        }
        return _hook != IntPtr.Zero;
    }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && Marshal.ReadInt32(lParam) == VkSpace)
        {
            var message = wParam.ToInt32();
            if (message == WmKeyUp || message == WmSysKeyUp)
            {
                _spaceDown = false;
            }
            else if ((message == WmKeyDown || message == WmSysKeyDown) && !_spaceDown)
            {
                // A held key repeats WM_KEYDOWN without a key-up in between: only the first counts.
                _spaceDown = true;
                OnSpacePressed();
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void OnSpacePressed()
    {
        if (ModifierDown() || !DesktopOrFenceInFront())
        {
            _lastTapTicks = 0;
            return;
        }
        var now = Environment.TickCount64;
        if (_lastTapTicks != 0 && now - _lastTapTicks <= GetDoubleClickTime())
        {
            _lastTapTicks = 0;
            _dispatcher.BeginInvoke(() =>
            {
                // A text box in a fence (search, title edit) takes the spaces as typing.
                if (Keyboard.FocusedElement is TextBox) return;
                DoubleTapped?.Invoke();
            });
            return;
        }
        _lastTapTicks = now;
    }

    private static bool ModifierDown() =>
        new[] { VkControl, VkMenu, VkLWin, VkRWin }.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0);

    private bool DesktopOrFenceInFront()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
            return false;
        var cls = new StringBuilder(64);
        GetClassName(hwnd, cls, cls.Capacity);
        var name = cls.ToString();
        return name is "Progman" or "WorkerW" || _isFenceWindow(hwnd);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero)
            return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
}
