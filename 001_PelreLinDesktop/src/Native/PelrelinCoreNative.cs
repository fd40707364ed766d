using System.Runtime.InteropServices;

namespace PelreLin.Desktop.Native;

/// <summary>
/// Sequential layout must match the native struct field for field; reordering or resizing breaks
/// the interop call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct PelrelinRecordConfigNative
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public uint Fps;
    public uint BitrateBps;
    /// <summary>
    /// Only 0 or 1 is written here.
    /// </summary>
    public int Hevc; // 0=h264, 1=h265
    public int SystemAudio;
    public int Microphone;
}

/// <summary>
/// Field order and the float/double mix must match the native struct exactly.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct PelrelinSystemStatsNative
{
    public float CpuPercent;
    public float MemPercent;
    public float MemUsedMb;
    public float MemTotalMb;
    public float DiskPercent;
    public double NetUpBps;
    public double NetDownBps;
}

/// <summary>
/// Entry points of the native encoder library pelrelin_core. The library is not part of this
/// repository; RegionRecorder falls back to its managed writers when it cannot be loaded.
/// </summary>
internal static class PelrelinCoreNative
{
    private const string Dll = "pelrelin_core";

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pelrelin_record_start(ref PelrelinRecordConfigNative config, byte[] utf8PathNul);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pelrelin_record_stop();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pelrelin_record_is_active();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern long pelrelin_record_elapsed_ms();

    /// <summary>UTF-8 bytes of <paramref name="text"/> followed by a terminating 0.</summary>
    public static byte[] ToUtf8Nul(string text)
    {
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(text) + 1];
        System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        return bytes;
    }
}
