/*
 * Holds the changeable color and stroke for new drawings, starting at the palette's first color
 * and width 4.
 */
using System.Windows.Media;

namespace PelreLin.Desktop.Capture;

/// <summary>当前绘制使用的颜色与粗细。</summary>
public sealed class CaptureToolStyleState
{
    public Color Color { get; set; } = CaptureAnnotationConstants.ParseColor(CaptureAnnotationConstants.Colors[0]);

    public double Stroke { get; set; } = 4;
}
