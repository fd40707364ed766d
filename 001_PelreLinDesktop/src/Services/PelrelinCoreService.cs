/*
 * Samples CPU, memory, system-drive use and network throughput into a SystemStatsSnapshot, and
 * trims process working sets to free physical memory. CPU and network figures are differences
 * against counters kept in instance fields by the previous Sample call, so one instance has to be
 * reused, and its first call yields 0 for both. Both members read memory through TryGetMemory.
 * ReleaseMemory compares available physical memory before and after trimming to report the
 * megabytes freed. A section that fails leaves its own figures at 0 and does not affect the
 * others.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace PelreLin.Desktop.Services;

/// <summary>
/// System sampling and memory release through Windows calls. Neither member throws.
/// </summary>
public sealed class PelrelinCoreService
{
    /// <summary>
    /// GetSystemTimes values from the previous call. They stay zero until the first successful
    /// read, which is how Sample recognises that call.
    /// </summary>
    private ulong _lastIdle, _lastKernel, _lastUser;
    /// <summary>
    /// Byte totals over all counted interfaces and the time they were read; a default _lastNetUtc
    /// means there is no earlier sample yet.
    /// </summary>
    private long _lastNetSent, _lastNetReceived;
    private DateTime _lastNetUtc;

    /// <summary>CPU and network are deltas since the previous call; the first call reports 0 for them.</summary>
    public SystemStatsSnapshot Sample()
    {
        var now = DateTime.UtcNow;
        double cpu = 0;
        try
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time includes idle time.
                var idleD = idle - _lastIdle;
                // Busy share is (total − idle) / total. Example: kernel grew by 800 (600 of it
                // idle) and user by 200, so total is 1000, busy is 400, and CPU is 40%.
                var totalD = (kernel - _lastKernel) + (user - _lastUser);
                // On the first reading the deltas would be totals since boot, so CPU stays 0 and
                // only the counters are stored.
                if (_lastKernel != 0 && totalD > 0)
                    cpu = Math.Clamp(100.0 * (totalD - idleD) / totalD, 0, 100);
                (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);
            }
        }
        catch { /* not on Windows */ }

        double memPercent = 0, memUsedMb = 0, memTotalMb = 0;
        if (TryGetMemory(out var mem))
        {
            // 1048576 bytes per MiB.
            memTotalMb = mem.ullTotalPhys / 1048576.0;
            memUsedMb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1048576.0;
            // Load percentage as Windows reports it, 0–100, used as is rather than derived from
            // the totals.
            memPercent = mem.dwMemoryLoad;
        }

        double diskPercent = 0;
        try
        {
            // Root of the drive holding the system directory, so the disk figure is for the
            // Windows drive only.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                // The TotalSize > 0 check keeps the division below from dividing by zero.
                if (drive.IsReady && drive.TotalSize > 0)
                    diskPercent = 100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize;
            }
        }
        catch { /* no drive info */ }

        double up = 0, down = 0;
        try
        {
            long sent = 0, received = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down interfaces and loopback are left out, so local traffic is not counted.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var stats = nic.GetIPStatistics();
                sent += stats.BytesSent;
                received += stats.BytesReceived;
            }
            // Rate is byte growth divided by elapsed seconds. Example: 3,000,000 more bytes sent
            // over 2 s gives up = 1,500,000 B/s.
            var seconds = (now - _lastNetUtc).TotalSeconds;
            if (_lastNetUtc != default && seconds > 0)
            {
                // If an interface stops being Up, its totals drop out of the sum and the delta
                // turns negative, so it is clamped to 0.
                up = Math.Max(0, (sent - _lastNetSent) / seconds);
                down = Math.Max(0, (received - _lastNetReceived) / seconds);
            }
            (_lastNetSent, _lastNetReceived, _lastNetUtc) = (sent, received, now);
        }
        catch { /* no counters */ }

        return new SystemStatsSnapshot(cpu, memPercent, memUsedMb, memTotalMb, diskPercent, up, down, now);
    }

    /// <summary>
    /// Trims the working set of every process that may be opened; deep also purges the standby
    /// list, which needs administrator rights.
    /// </summary>
    public MemoryReleaseResult ReleaseMemory(bool deep)
    {
        try
        {
            // Available physical bytes before trimming, or 0 if the query fails.
            var before = TryGetMemory(out var m0) ? m0.ullAvailPhys : 0UL;
            foreach (var process in Process.GetProcesses())
            {
                // Each Process object is disposed, including ones that are skipped.
                using (process)
                {
                    // Asks for the access rights EmptyWorkingSet needs; processes that refuse them
                    // return a zero handle and are skipped.
                    var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessSetQuota, false, process.Id);
                    if (handle == IntPtr.Zero)
                        continue;
                    // The result is ignored, so one process that cannot be trimmed does not stop
                    // the loop.
                    EmptyWorkingSet(handle);
                    CloseHandle(handle);
                }
            }

            string? error = null;
            if (deep)
            {
                // The return value is ignored; if enabling fails, the purge call below reports a
                // nonzero status instead.
                RtlAdjustPrivilege(SeProfileSingleProcessPrivilege, true, false, out _);
                var command = MemoryPurgeStandbyList;
                var status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
                // The ordinary trim has already run, so the result reports failure with this
                // message but still counts the memory freed.
                if (status != 0)
                    error = "深度释放需要管理员权限，已完成普通释放";
            }

            var after = TryGetMemory(out var m1) ? m1.ullAvailPhys : 0UL;
            // Converts to double before subtracting so a drop in available memory does not wrap
            // around as ulong. Example: 4,000 MiB available before and 4,500 after gives 500.
            var freedMb = ((double)after - before) / 1048576.0;
            return new MemoryReleaseResult(error == null, Math.Max(0, freedMb), error);
        }
        catch (Exception ex)
        {
            return new MemoryReleaseResult(false, 0, ex.Message);
        }
    }

    private static bool TryGetMemory(out MEMORYSTATUSEX status)
    {
        // dwLength must hold the structure size before the call.
        status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        try { return GlobalMemoryStatusEx(ref status); }
        catch { return false; }
    }

    /// <summary>
    /// Access rights and ntdll codes passed to the native calls below.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessSetQuota = 0x0100;
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const int SeProfileSingleProcessPrivilege = 13;

    /// <summary>
    /// Sequential layout must match the native field order; reordering fields would misread every
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Each FILETIME is read as one 64-bit count; only differences between calls are used.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr process);

    /// <summary>
    /// Returns an NTSTATUS, which is ignored; the previous state is discarded.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int RtlAdjustPrivilege(int privilege, bool enable, bool currentThread, out bool wasEnabled);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
}
