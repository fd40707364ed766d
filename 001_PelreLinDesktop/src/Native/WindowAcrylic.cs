using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PelreLin.Desktop.Native;

/// <summary>
/// Acrylic blur behind a window through user32 SetWindowCompositionAttribute (WCA_ACCENT_POLICY).
/// Both calls return false on failure, never throw.
/// </summary>
public static class WindowAcrylic
{
    private const int WcaAccentPolicy = 19;
    private const int AccentDisabled = 0;
    private const int AccentEnableAcrylicBlurBehind = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

    /// <summary>Turns on acrylic with the given tint (alpha is the tint's opacity).</summary>
    public static bool TryEnable(Window w, byte r, byte g, byte b, byte alpha)
        => Apply(w, AccentEnableAcrylicBlurBehind, (uint)(alpha << 24 | b << 16 | g << 8 | r));

    public static bool TryDisable(Window w) => Apply(w, AccentDisabled, 0);

    private static bool Apply(Window w, int state, uint abgr)
    {
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero)
                return false;
            var accent = new AccentPolicy { AccentState = state, AccentFlags = 2, GradientColor = abgr };
            var size = Marshal.SizeOf<AccentPolicy>();
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WindowCompositionAttributeData { Attribute = WcaAccentPolicy, Data = ptr, SizeOfData = size };
                return SetWindowCompositionAttribute(hwnd, ref data) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        catch
        {
            return false;
        }
    }
}
