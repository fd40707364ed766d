/*
 * Two toolbar layouts, one for capture and one for pin, valued 0 and 1.
 */
namespace PelreLin.Desktop.Capture;

public enum CaptureToolbarVariant
{
    Capture = 0,
    Pin = 1,
}
