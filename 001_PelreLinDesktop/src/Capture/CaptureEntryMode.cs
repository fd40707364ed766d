/*
 * Three ways to enter capture: screenshot, recording or long capture, valued 0 to 2.
 */
namespace PelreLin.Desktop.Capture;

public enum CaptureEntryMode
{
    Screenshot = 0,
    Record = 1,
    LongCapture = 2,
}
