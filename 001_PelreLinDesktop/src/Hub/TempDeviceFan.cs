/*
 * Builds a small WPF fan glyph: a grid stacking a ring, a backing disc, a clipped canvas of seven
 * blades and a centre circle, where only the blade canvas turns, through the shared Rotate
 * transform. Callers pass temperatures to SetFromCelsius, which sets a target speed, and call Tick
 * repeatedly with elapsed seconds so the actual speed eases toward that target and advances the
 * angle. Colours depend only on the AIO flag and are reapplied on each temperature update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// Tiny corner-of-tile airflow indicator: a vector rotor with seven blades whose speed follows a
/// temperature reading. Teal for AIO coolers, sky blue otherwise.
/// </summary>
internal sealed class TempDeviceFan
{
    /// <summary>Single blade path at 16×16 display units.</summary>
    private const string BladeData =
        "M8,8 L8.2,3.1 C9.3,3.25 9.95,4.05 9.75,5.2 Z";

    /// <summary>Seven blades, uniform 360°/7 spacing.</summary>
    private static readonly double[] BladeAngles = { 0, 51.43, 102.86, 154.29, 205.71, 257.14, 308.57 };

    private readonly Ellipse _ring;
    private readonly Ellipse _hub;
    private readonly Path[] _blades;
    private readonly bool _aio;

    public FrameworkElement Root { get; }
    public RotateTransform Rotate { get; }
    public double TargetDegPerSec { get; private set; }
    /// <summary>Current rotor ω in °/s (public so the host can drive its own manual animation loop).</summary>
    public double DegPerSec { get; set; }

    private TempDeviceFan(FrameworkElement root, RotateTransform rotate, Ellipse ring, Ellipse hub, Path[] blades, bool aio)
    {
        Root = root;
        Rotate = rotate;
        _ring = ring;
        _hub = hub;
        _blades = blades;
        _aio = aio;
        // Runs after every field is assigned because it reads the ring, hub and blade fields.
        ApplyStyle();
    }

    public static TempDeviceFan Create(bool aio, string? toolTip = null, double size = 16)
    {
        // Every margin, stroke and coordinate is expressed in 16-unit design space and multiplied
        // by scale; size 32 gives scale 2, centre 16 and a blade clip radius of 11.84.
        double scale = size / 16d;
        double center = size / 2d;
        var root = new Grid { Width = size, Height = size, ClipToBounds = false, VerticalAlignment = VerticalAlignment.Center, ToolTip = toolTip };

        var ring = new Ellipse { Margin = new Thickness(0.6 * scale), StrokeThickness = 1.0 * scale, IsHitTestVisible = false };
        // This backing disc is not the hub field, so ApplyStyle never recolours it.
        var hub = new Ellipse { Margin = new Thickness(2.0 * scale), Fill = Brush("#220B1220"), IsHitTestVisible = false };
        var rotate = new RotateTransform(0, center, center);

        // The circular clip trims blade tips at 0.37 of the size, and sharing the rotate transform
        // with Rotate lets Tick spin this canvas alone.
        var bladeCanvas = new Canvas { Width = size, Height = size, Clip = new EllipseGeometry(new Point(center, center), size * 0.37, size * 0.37), RenderTransform = rotate, IsHitTestVisible = false };
        var blade = Geometry.Parse(ScaledBladeData(scale));
        blade.Freeze();
        var blades = new Path[BladeAngles.Length];
        for (int i = 0; i < BladeAngles.Length; i++)
        {
            // Each blade clones the frozen template so it can take its own fixed rotation before
            // being frozen again.
            var g = blade.Clone();
            g.Transform = new RotateTransform(BladeAngles[i], center, center);
            g.Freeze();
            blades[i] = new Path { Data = g, Opacity = i % 2 == 0 ? 0.95 : 0.88 };
            bladeCanvas.Children.Add(blades[i]);
        }

        double hubSize = 3.6 * scale;
        var fanHub = new Ellipse { Width = hubSize, Height = hubSize, StrokeThickness = 0.7 * scale, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        root.Children.Add(ring);
        root.Children.Add(hub);
        root.Children.Add(bladeCanvas);
        root.Children.Add(fanHub);
        // The centre circle, not the backing disc, is passed as the hub that ApplyStyle colours.
        return new TempDeviceFan(root, rotate, ring, fanHub, blades, aio);
    }

    public void ApplyBeat(double strength, double phaseHint = 0)
    {
        // Deliberate no-op, kept so existing callers don't need changing.
    }

    public void SetFromCelsius(float? celsius)
    {
        // A missing reading only zeroes the target, so Tick lets the rotor coast down rather than
        // stop at once.
        if (celsius is not float c) { TargetDegPerSec = 0; return; }
        // Continuous map: 30 °C → 35 °/s .. 90 °C → 675 °/s.
        float x = Math.Clamp((c - 30f) / 60f, 0f, 1f);
        // Smoothstep easing flattens both ends; 60 °C gives x = 0.5, still 0.5 after easing, so
        // the target is 355 °/s.
        x = x * x * (3f - 2f * x);
        TargetDegPerSec = 35f + x * 640f;
        ApplyStyle();
    }

    public void Tick(double dt)
    {
        // Closes 8% of the gap on every call regardless of dt, so how fast the speed settles
        // depends on how often Tick runs.
        DegPerSec += (TargetDegPerSec - DegPerSec) * 0.08;
        Rotate.Angle = (Rotate.Angle + DegPerSec * dt) % 360;
    }

    private void ApplyStyle()
    {
        // AIO coolers are teal, other devices sky blue.
        string solid = _aio ? "#2DD4BF" : "#38BDF8";
        string accent = _aio ? "#5EEAD4" : "#7DD3FC";
        string ringColor = _aio ? "#992DD4BF" : "#997DD3FC";
        string hubColor = _aio ? "#CCFBF1" : "#E0F2FE";
        string hubStroke = _aio ? "#14B8A6" : "#38BDF8";
        _ring.Stroke = Brush(ringColor);
        _hub.Fill = Brush(hubColor);
        _hub.Stroke = Brush(hubStroke);
        for (int i = 0; i < _blades.Length; i++) _blades[i].Fill = Brush(i % 2 == 0 ? solid : accent);
    }

    private static string ScaledBladeData(double scale)
    {
        if (Math.Abs(scale - 1.0) < 0.01)
            return BladeData;

        // Invariant culture keeps a dot as the decimal separator so the path data still parses
        // under comma-decimal locales.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"M{8.0 * scale},{8.0 * scale} L{8.2 * scale},{3.1 * scale} " +
            $"C{9.3 * scale},{3.25 * scale} {9.95 * scale},{4.05 * scale} {9.75 * scale},{5.2 * scale} Z");
    }

    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
