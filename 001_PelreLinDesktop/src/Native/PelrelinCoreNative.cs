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
