/*
 * Turns a fence opacity setting into a 0–1 level t and builds frozen brushes for a fence's body,
 * border, header and header border. Callers pass the raw setting through ToT, then give the same t
 * to each fill method. Each fill method picks a light or dark base colour, optionally tints it
 * through HubSkinTheme, and maps t to an alpha with LerpByte.
 */
using System.Windows;
using PelreLin.Desktop.Hub;
using PelreLin.Desktop.Native;

namespace PelreLin.Desktop.Fences;

internal static class FenceGlassOpacity
{
    /// <summary>Returns t 0–1（默认 0.85）。</summary>
    public static double ToT(double opacity)
    {
        // NaN or infinity falls back to 0.85 before clamping, so 1.3 gives 1.0 and -0.2 gives 0.0.
        var o = double.IsFinite(opacity) ? opacity : 0.85;
        var t = Math.Clamp(o, 0.0, 1.0);
        const double min = 0.0;
        const double span = 1.0 - min;
        // With min at 0 the span is 1, so the result equals the clamped value.
        return span <= 0 ? 1.0 : Math.Clamp((t - min) / span, 0.0, 1.0);
    }

    public static void ApplyShell(Window window, double t) => WindowAcrylic.TryDisable(window);

    public static System.Windows.Media.SolidColorBrush BodyFill(double t, bool light = false,
        HubSkinTheme.Skin? skin = null)
    {
        byte br = light ? (byte)248 : (byte)22;
        byte bg = light ? (byte)250 : (byte)22;
        byte bb = light ? (byte)252 : (byte)24;
        (br, bg, bb) = Tint(br, bg, bb, skin);
        // Alpha rises from fully transparent to 242 as t grows; at t = 0.5 it is 121.
        return Argb(LerpByte(0, 242, t), br, bg, bb);
    }

    public static System.Windows.Media.SolidColorBrush BorderFill(double t, bool light = false,
        HubSkinTheme.Skin? skin = null)
    {
        if (light)
        {
            byte tr = 21, tg = 35, tb = 66;
            (tr, tg, tb) = Tint(tr, tg, tb, skin);
            return Argb(LerpByte(0, 85, t), tr, tg, tb);
        }

        // 半透明玻璃白描边，避免下层直接透出壁纸图案
        return Argb(LerpByte(0, 72, t), 255, 255, 255);
    }

    public static System.Windows.Media.SolidColorBrush HeadFill(double t, bool light = false,
        HubSkinTheme.Skin? skin = null)
    {
        if (light)
        {
            // Below t = 0.55 the header is plain white fading in. Above it the tinted colour takes
            // over starting at alpha 176, so alpha jumps at the threshold instead of rising
            // smoothly.
            if (t < 0.55)
            {
                var a = t / 0.55;
                return Argb(LerpByte(0, 102, a), 255, 255, 255);
            }

            // Rescales 0.55–1 to 0–1: t = 0.775 gives 0.5, and alpha 176 + 79 × 0.5 = 215.5 rounds
            // to 216.
            var g = (t - 0.55) / 0.45;
            byte gr = 255, gg = 255, gb = 255;
            (gr, gg, gb) = Tint(gr, gg, gb, skin);
            return Argb(LerpByte(176, 255, g), gr, gg, gb);
        }

        if (t < 0.55)
        {
            var a = t / 0.55;
            return Argb(LerpByte(0, 42, a), 255, 255, 255);
        }

        var d = (t - 0.55) / 0.45;
        byte dr = 0x1A, dg = 0x1A, db = 0x1E;
        (dr, dg, db) = Tint(dr, dg, db, skin);
        return Argb(LerpByte(0x88, 255, d), dr, dg, db);
    }

    public static System.Windows.Media.SolidColorBrush HeadBorder(double t, bool light = false,
        HubSkinTheme.Skin? skin = null)
    {
        if (light)
        {
            byte br = 203, bg = 213, bb = 225;
            (br, bg, bb) = Tint(br, bg, bb, skin);
            return Argb(LerpByte(0, 64, t), br, bg, bb);
        }

        return Argb(LerpByte(0, 56, t), 255, 255, 255);
    }

    private static (byte R, byte G, byte B) Tint(byte r, byte g, byte b, HubSkinTheme.Skin? skin)
        => skin is { } s ? HubSkinTheme.TintRgb(r, g, b, s) : (r, g, b);

    private static byte LerpByte(byte from, byte to, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        // The byte operands widen to int, so a target below the start works; Math.Round rounds
        // halves to even, and the result is clamped to a byte.
        return (byte)Math.Clamp((int)Math.Round(from + (to - from) * t), 0, 255);
    }

    private static System.Windows.Media.SolidColorBrush Argb(byte a, byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        // A frozen brush is read-only, so a returned instance cannot be altered by callers and can
        // be used across threads.
        brush.Freeze();
        return brush;
    }
}
