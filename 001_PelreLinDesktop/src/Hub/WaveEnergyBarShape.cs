/*
 * Draws one horizontal capsule centred on the element's vertical midline. Its thickness grows
 * linearly with Amplitude, clamped to 0..1, between a minimum and a maximum taken from the element
 * height. All three dependency properties are registered with AffectsRender, so changing any of
 * them, Phase included, triggers OnRender. The drawing itself reads only Fill and Amplitude.
 */
using System.Windows;
using System.Windows.Media;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// 单根波能量条：胶囊外形（中段平直、两端圆弧），中轴线不动。
/// 总高度随 Amplitude 在最小/最大高度间线性插值，两端高度按控件高度取比例并限制在固定区间内。
/// </summary>
public sealed class WaveEnergyBarShape : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(WaveEnergyBarShape),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AmplitudeProperty = DependencyProperty.Register(
        nameof(Amplitude), typeof(double), typeof(WaveEnergyBarShape),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(
        nameof(Phase), typeof(double), typeof(WaveEnergyBarShape),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public double Amplitude
    {
        get => (double)GetValue(AmplitudeProperty);
        set => SetValue(AmplitudeProperty, value);
    }

    /// <summary>保留属性与绑定兼容；条体已为纯胶囊，不按相位调节外形。</summary>
    public double Phase
    {
        get => (double)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Nothing is drawn for a near-zero size or a null Fill.
        if (w < 0.5 || h < 0.5 || Fill is null) return;

        var t = Math.Clamp(Amplitude, 0, 1);
        // 最小 / 最大总高按控件高度取比例，并夹在固定区间内。
        var minH = Math.Clamp(h * 0.22, 2.4, 3.2);
        var maxH = Math.Clamp(h * 0.72, 7.5, 9.5);
        var mid = h / 2;

        // Example: h = 12 gives minH = 2.64 and maxH = 8.64; with Amplitude 0.5 the total height
        // is 5.64, so half is 2.82 around a midline of 6.
        var halfTarget = (minH + (maxH - minH) * t) * 0.5;

        // 胶囊：整高随振幅连续变化。
        dc.DrawGeometry(Fill, null, BuildFlatCapsule(w, mid, halfTarget));
    }

    private static StreamGeometry BuildFlatCapsule(double w, double mid, double half)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var r = half;
            // The end arcs have radius half and endpoints 2·half apart, so each is a semicircle;
            // rEff keeps the left start within half the width and xR keeps the right arc start
            // from moving left of it. Example: w = 4, half = 3 gives rEff = 2 and xR = max(1, 2) =
            // 2, so the straight edges have zero length.
            var rEff = Math.Min(r, w * 0.5);
            var xR = Math.Max(w - r, rEff);
            ctx.BeginFigure(new Point(rEff, mid - half), true, true);
            ctx.LineTo(new Point(xR, mid - half), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(new Point(xR, mid + half), new Size(r, r), 0, false,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(rEff, mid + half), isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(new Point(rEff, mid - half), new Size(r, r), 0, false,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }

        // Frozen once built; every render builds a new geometry.
        g.Freeze();
        return g;
    }
}
