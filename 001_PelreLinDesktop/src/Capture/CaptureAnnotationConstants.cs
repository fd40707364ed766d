/*
 * Holds the shared annotation palette, the stroke and mosaic ranges and preset lists, and a parser
 * that turns the palette's hex strings into WPF colors.
 */
using System.Windows.Media;

namespace PelreLin.Desktop.Capture;

/// <summary>共享的标注样式表 — 颜色 / 粗细 / 马赛克。</summary>
public static class CaptureAnnotationConstants
{
    public static readonly string[] Colors =
    [
        "#ff4d4f",
        "#faad14",
        "#1677ff",
        "#52c41a",
        "#ffffff",
        "#111111"
    ];

    public const double StrokeMin = 1;

    public const double StrokeMax = 16;

    public const int MosaicPixelMin = 1;

    public const int MosaicPixelMax = 15;

    public const int MosaicPixelDefault = 5;

    /// <summary>
    /// Every preset lies within StrokeMin to StrokeMax, which is 1 to 16.
    /// </summary>
    public static readonly double[] Strokes = [1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, 16];

    /// <summary>
    /// MosaicBrushDefault, 20, is one of these presets.
    /// </summary>
    public static readonly int[] MosaicBrushSizes = [12, 20, 32, 48];

    public const int MosaicBrushDefault = 20;

    public static Color ParseColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
