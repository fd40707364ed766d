namespace PelreLin.Desktop.Capture;

/// <summary>A rectangle in device pixels, in virtual-screen coordinates.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>The base of the annotation records drawn on a capture.</summary>
public abstract record CaptureAnnotation;

/// <summary>The recording choices: format, codec, bitrate, audio sources and frame rate.</summary>
public sealed class CaptureRecordSettings
{
    /// <summary>"mp4" or "gif".</summary>
    public string Format { get; set; } = "mp4";
    /// <summary>"h264" or "h265".</summary>
    public string Codec { get; set; } = "h264";
    public int BitrateMbps { get; set; } = 8;
    public bool SystemAudio { get; set; } = true;
    public bool Microphone { get; set; }
    public int Fps { get; set; } = 30;
}

/// <summary>One recognised line, in the pixels of the recognised image.</summary>
public sealed record OcrLine(string Text, double X, double Y, double Width, double Height);

/// <summary>The text of a capture, its lines, and the pixel size of the image they were found in.</summary>
public sealed record OcrCaptureResult(string Text, IReadOnlyList<OcrLine> Lines, double Width, double Height);
