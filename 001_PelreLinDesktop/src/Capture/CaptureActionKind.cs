/*
 * Six actions on a capture, with explicit values from Save at 0 to Cancel at 5.
 */
namespace PelreLin.Desktop.Capture;

public enum CaptureActionKind
{
    Save = 0,
    Copy = 1,
    Pin = 2,
    LongCapture = 3,
    Record = 4,
    Cancel = 5,
}
