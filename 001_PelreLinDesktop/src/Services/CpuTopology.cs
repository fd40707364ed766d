/*
 * Reports the machine's physical core and logical processor counts and formats them for an
 * overview line. Both counts are computed once, on first access, by Query. Logical processors come
 * from Environment.ProcessorCount. Physical cores come from the Win32
 * GetLogicalProcessorInformation call, with one core counted for each RelationProcessorCore
 * record. If the native path throws or finds no cores, the physical count falls back to the
 * logical count, so both values are always at least 1.
 */
using System.Runtime.InteropServices;

namespace PelreLin.Desktop.Services;

internal static class CpuTopology
{
    /// <summary>
    /// Lazy defers the native query until the first property or FormatOverviewSub read and caches
    /// the pair. In the default thread-safety mode, concurrent first reads still run Query only
    /// once.
    /// </summary>
    private static readonly Lazy<(int Physical, int Logical)> Info = new(Query);

    /// <summary>物理核心数（失败时等于逻辑处理器数）。</summary>
    internal static int PhysicalCores => Info.Value.Physical;

    /// <summary>逻辑线程数（HT/SMT）。</summary>
    internal static int LogicalProcessors => Info.Value.Logical;

    internal static string FormatOverviewSub()
    {
        var (cores, threads) = Info.Value;
        // Threads are shown only when they exceed cores. For example, 8 cores and 16 threads give
        // "8 核 · 16 线程", while 4 cores and 4 threads give "4 核".
        if (threads > cores && cores > 0)
            return $"{cores} 核 · {threads} 线程";
        if (cores <= 0)
            return $"{Math.Max(threads, 1)} 核";
        return $"{cores} 核";
    }

    private static (int Physical, int Logical) Query()
    {
        var logical = Math.Max(1, Environment.ProcessorCount);
        try
        {
            var physical = CountPhysicalCoresViaWin32();
            if (physical > 0)
                return (physical, logical);
        }
        catch
        {
            // 权限或旧系统不支持
        }

        return (logical, logical);
    }

    /// <summary>GetLogicalProcessorInformation + RelationProcessorCore。</summary>
    private static int CountPhysicalCoresViaWin32()
    {
        uint returnLength = 0;
        // The first call passes no buffer so that returnLength reports the required byte size; its
        // false return is expected and ignored.
        GetLogicalProcessorInformation(IntPtr.Zero, ref returnLength);
        if (returnLength == 0)
            return 0;

        var buffer = Marshal.AllocHGlobal((int)returnLength);
        try
        {
            if (!GetLogicalProcessorInformation(buffer, ref returnLength))
                return 0;

            var itemSize = Marshal.SizeOf<SYSTEM_LOGICAL_PROCESSOR_INFORMATION>();
            // The buffer holds a packed array of fixed-size records, so the record count is the
            // byte length divided by the managed struct size. That size must match the native
            // layout for each record offset to line up.
            var count = (int)(returnLength / (uint)itemSize);
            var cores = 0;
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<SYSTEM_LOGICAL_PROCESSOR_INFORMATION>(
                    buffer + i * itemSize);
                if (item.Relationship == LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore)
                    cores++;
            }

            return cores;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint returnLength);

    private enum LOGICAL_PROCESSOR_RELATIONSHIP
    {
        RelationProcessorCore,
        RelationNumaNode,
        RelationCache,
        RelationProcessorPackage,
        RelationGroup
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION
    {
        public nuint ProcessorMask;
        public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
        public SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION ProcessorInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION
    {
        [FieldOffset(0)]
        public CACHE_DESCRIPTOR Cache;
        [FieldOffset(0)]
        public uint ProcessorCoreFlags;
        [FieldOffset(0)]
        public uint NumaNodeNumber;
        [FieldOffset(0)]
        public ulong Reserved1;
        [FieldOffset(8)]
        public ulong Reserved2;
    }

    private struct CACHE_DESCRIPTOR
    {
        public byte Level;
        public byte Associativity;
        public ushort LineSize;
        public uint Size;
        public uint Type;
    }
}
