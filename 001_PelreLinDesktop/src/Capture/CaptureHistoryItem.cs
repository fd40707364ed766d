namespace PelreLin.Desktop.Capture;

/// <summary>
/// 截图 / 录屏历史项。
/// </summary>
public sealed class CaptureHistoryItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Stored in UTC; convert to local time only for display.
    /// </summary>
    public required DateTime CreatedUtc { get; init; }
    /// <summary>"image" 或 "video"。</summary>
    public required string Kind { get; init; }
}
