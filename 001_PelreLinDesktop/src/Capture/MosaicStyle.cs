/*
 * Two mosaic styles, pixelation at 0 and blur at 1.
 */
namespace PelreLin.Desktop.Capture;

public enum MosaicStyle
{
    Pixel = 0,
    Blur = 1,
}
