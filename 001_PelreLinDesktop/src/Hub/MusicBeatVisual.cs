using System;
using System.Windows;

namespace PelreLin.Desktop.Hub;

/// <summary>Música en hub, cajones y fences: alto y sensibilidad desde <see cref="Services.AppConfig"/>.</summary>
public static class MusicBeatVisual
{
    public const double OrganizeBaseHeight = 72;
    public const double FenceBaseHeight = 78; // mínimo en XAML; el host usa el alto guardado por fence
    public const double HubBaseHeight = 64;

    /// <summary>Relación alto efectivo / base al iniciar (p. ej. bridge <c>music_beat.start baseHeight</c>).</summary>
    public const double HeightScaleMin = 0.5;

    /// <summary>Tope coherente con fences y barra (barra ~62 px + base ~36 px).</summary>
    public const double HeightScaleMax = 2.5;

    public const double SensitivityMin = 0.5;
    public const double SensitivityMax = 2.5;

    public static double ClampHeightScale(double value)
    {
        // NaN or infinity falls back to the neutral 1.0, because Math.Clamp returns NaN unchanged
        // and would pass it on to Height.
        if (!double.IsFinite(value)) return 1.0;
        return Math.Clamp(value, HeightScaleMin, HeightScaleMax);
    }

    public static double ClampSensitivity(double value)
    {
        // Non-finite input means neutral sensitivity 1.0.
        if (!double.IsFinite(value)) return 1.0;
        return Math.Clamp(value, SensitivityMin, SensitivityMax);
    }

    public static void ApplyHostHeight(FrameworkElement host, double baseHeight, Services.AppConfig config)
    {
        // A null config, or a null scale in it, gives 1.0, so the base height is kept.
        var scale = ClampHeightScale(config?.MusicBeatHeightScale ?? 1.0);
        // Rounded to whole pixels, e.g. HubBaseHeight 64 × 1.3 = 83.2 → 83.
        host.Height = Math.Round(baseHeight * scale);
    }

    public static void ApplyStrip(RainbowBeatStrip strip, Services.AppConfig config)
    {
        if (strip == null) return;
        strip.Sensitivity = (float)ClampSensitivity(config?.MusicBeatSensitivity ?? 1.0);
    }
}
