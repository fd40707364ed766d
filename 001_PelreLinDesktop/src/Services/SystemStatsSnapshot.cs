namespace PelreLin.Desktop.Services;

/// <summary>One sample of CPU, memory, system-drive and network use.</summary>
public sealed record SystemStatsSnapshot(
    double CpuPercent,
    double MemPercent,
    double MemUsedMb,
    double MemTotalMb,
    double DiskPercent,
    double NetUpBps,
    double NetDownBps,
    DateTime TimestampUtc);
