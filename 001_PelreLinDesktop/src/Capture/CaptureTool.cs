namespace PelreLin.Desktop.Capture;

/// <summary>
/// None is zero, so a default value means no tool selected.
/// </summary>
public enum CaptureTool
{
    None = 0,
    Rect = 1,
    Ellipse = 2,
    Line = 3,
    Arrow = 4,
    Brush = 5,
    Text = 6,
    Sequence = 7,
    Mosaic = 8,
    /// <summary>Pointer mode: no drawing tool; the selection can be moved and resized.</summary>
    Select = 9,
}
