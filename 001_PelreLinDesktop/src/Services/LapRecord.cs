namespace PelreLin.Desktop.Services;

/// <summary>One stopwatch lap; IsBest marks the fastest split.</summary>
public sealed class LapRecord
{
    public int Index { get; init; }
    public TimeSpan Total { get; init; }
    public TimeSpan Split { get; init; }
    public bool IsBest { get; set; }
}
