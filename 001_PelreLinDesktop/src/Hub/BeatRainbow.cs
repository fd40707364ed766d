using System.Windows.Media;

namespace PelreLin.Desktop.Hub;

/// <summary>Spectrum sampling and rainbow colours for the music beat strips.</summary>
public static class BeatRainbow
{
    /// <summary>Bar <paramref name="index"/> of <paramref name="count"/> mapped onto the band levels, low to high, interpolated; 0..1.</summary>
    public static float SampleSpectrum(float[] levels, int index, int count)
    {
        if (levels.Length == 0 || count <= 0)
            return 0f;
        if (levels.Length == 1 || count == 1)
            return Math.Clamp(levels[0], 0f, 1f);
        var pos = index / (double)(count - 1) * (levels.Length - 1);
        var lo = Math.Clamp((int)Math.Floor(pos), 0, levels.Length - 1);
        var hi = Math.Min(levels.Length - 1, lo + 1);
        var frac = (float)(pos - lo);
        return Math.Clamp(levels[lo] + (levels[hi] - levels[lo]) * frac, 0f, 1f);
    }

    /// <summary>A brush that <see cref="Paint"/> can recolour later (not frozen).</summary>
    public static SolidColorBrush CreateBrush(double t, double shift, byte alpha)
    {
        var brush = new SolidColorBrush();
        Paint(brush, t, shift, alpha);
        return brush;
    }

    /// <summary>Hue from the position across the strip plus the drift, at high saturation.</summary>
    public static void Paint(SolidColorBrush brush, double t, double shift, byte alpha)
    {
        var hue = ((t + shift) % 1.0 + 1.0) % 1.0 * 360.0;
        var c = HsvColor.ToRgb(hue, 0.85, 1.0);
        brush.Color = Color.FromArgb(alpha, c.R, c.G, c.B);
    }
}
