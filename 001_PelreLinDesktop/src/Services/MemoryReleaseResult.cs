using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Services
{
    /// <summary>
    /// Result of a memory release operation: success flag, megabytes freed and an optional error.
    /// </summary>
    public readonly record struct MemoryReleaseResult(bool Ok, double FreedMb, string? Error);
}
