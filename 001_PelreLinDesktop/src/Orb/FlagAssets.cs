using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelreLin.Desktop.Hub;

namespace PelreLin.Desktop.Orb;

/// <summary>
/// The square flag images in Assets\flags (one PNG per code of <see cref="CountryFlags"/>): round
/// orb bitmaps and the colours the orb's tail and memory number take from a flag.
/// </summary>
internal static class FlagAssets
{
    internal readonly record struct TailPalette(Color PillTop, Color PillBot, Color Up, Color Down);

    internal readonly record struct TextBackdrop(double Luma, double Variance);

    private sealed record Pixels(int Width, int Height, byte[] Bgra);

    private static readonly Dictionary<string, Pixels?> PixelCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kept apart so that a plain file check never loads the WPF imaging types.</summary>
    private static class OrbCache
    {
        public static readonly Dictionary<(string, int), ImageSource?> Items = new();
    }

    private static string PathOf(string code) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "flags", code.Trim().ToLowerInvariant() + ".png");

    public static bool Exists(string code) => !string.IsNullOrWhiteSpace(code) && File.Exists(PathOf(code));

    /// <summary>The flag centre-cropped into a round bitmap of size × dpiScale device pixels.</summary>
    public static ImageSource? CreateOrbBitmap(string code, double size, double dpiScale)
    {
        var px = Math.Max(1, (int)Math.Round(size * Math.Max(0.5, dpiScale)));
        if (OrbCache.Items.TryGetValue((code, px), out var cached))
            return cached;
        ImageSource? result = null;
        var source = Load(code);
        if (source != null)
        {
            var side = Math.Min(source.PixelWidth, source.PixelHeight);
            var crop = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushClip(new EllipseGeometry(new Rect(0, 0, px, px)));
                dc.DrawImage(crop, new Rect(0, 0, px, px));
            }
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            var target = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            result = target;
        }
        OrbCache.Items[(code, px)] = result;
        return result;
    }

    public static Brush? CreateOrbBrush(string code, double size, double dpiScale)
    {
        if (CreateOrbBitmap(code, size, dpiScale) is not { } image)
            return null;
        var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        return brush;
    }

    /// <summary>The orb bitmap is baked at device size; nearest-neighbour keeps its pixels as baked.</summary>
    public static void PreferOrbBakedScaling(DependencyObject e) =>
        RenderOptions.SetBitmapScalingMode(e, BitmapScalingMode.NearestNeighbor);

    /// <summary>Pill colours from the flag's top and bottom bands; up/down from its two most saturated distinct colours.</summary>
    public static TailPalette SampleTailPalette(string code)
    {
        var p = PixelsOf(code);
        if (p == null)
            return new TailPalette(Colors.DimGray, Colors.DimGray, Color.FromRgb(0x60, 0xA5, 0xFA), Color.FromRgb(0x38, 0xBD, 0xF8));
        var band = Math.Max(1, p.Height / 5);
        var top = Average(p, 0, band);
        var bottom = Average(p, p.Height - band, p.Height);

        // Colours quantised to 4 bits a channel; only those covering at least 1% of the flag count.
        var counts = new Dictionary<int, int>();
        for (var i = 0; i < p.Bgra.Length; i += 4)
        {
            var key = (p.Bgra[i + 2] >> 4) << 8 | (p.Bgra[i + 1] >> 4) << 4 | p.Bgra[i] >> 4;
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        var min = p.Width * p.Height / 100;
        var ranked = counts.Where(kv => kv.Value >= min)
            .Select(kv => Color.FromRgb((byte)((kv.Key >> 8 & 15) * 17), (byte)((kv.Key >> 4 & 15) * 17), (byte)((kv.Key & 15) * 17)))
            .OrderByDescending(Saturation)
            .ToList();
        var up = ranked.Count > 0 && Saturation(ranked[0]) > 0.2 ? ranked[0] : top;
        var down = ranked.Skip(1).FirstOrDefault(c => Saturation(c) > 0.2 && Distance(c, up) > 60, bottom);
        return new TailPalette(top, bottom, up, down);
    }

    /// <summary>Mean luma (0–1) and its variance over the flag's centre, where the memory number sits.</summary>
    public static TextBackdrop SampleTextBackdrop(string code)
    {
        var p = PixelsOf(code);
        if (p == null)
            return new TextBackdrop(0.35, 0);
        var lumas = new List<double>();
        for (var y = p.Height * 3 / 10; y < p.Height * 7 / 10; y++)
        {
            for (var x = p.Width * 3 / 10; x < p.Width * 7 / 10; x++)
            {
                var i = (y * p.Width + x) * 4;
                lumas.Add((0.2126 * p.Bgra[i + 2] + 0.7152 * p.Bgra[i + 1] + 0.0722 * p.Bgra[i]) / 255.0);
            }
        }
        if (lumas.Count == 0)
            return new TextBackdrop(0.35, 0);
        var mean = lumas.Average();
        return new TextBackdrop(mean, lumas.Average(l => (l - mean) * (l - mean)));
    }

    private static BitmapSource? Load(string code) =>
        Exists(code) ? HubSkinBackgroundStore.TryLoad(PathOf(code), 0) as BitmapSource : null;

    private static Pixels? PixelsOf(string code)
    {
        if (PixelCache.TryGetValue(code, out var cached))
            return cached;
        Pixels? pixels = null;
        if (Load(code) is { } source)
        {
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var data = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(data, bgra.PixelWidth * 4, 0);
            pixels = new Pixels(bgra.PixelWidth, bgra.PixelHeight, data);
        }
        PixelCache[code] = pixels;
        return pixels;
    }

    private static Color Average(Pixels p, int fromRow, int toRow)
    {
        long r = 0, g = 0, b = 0, n = 0;
        for (var i = fromRow * p.Width * 4; i < toRow * p.Width * 4; i += 4, n++)
        {
            b += p.Bgra[i];
            g += p.Bgra[i + 1];
            r += p.Bgra[i + 2];
        }
        return n == 0 ? Colors.Gray : Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    private static double Saturation(Color c)
    {
        var max = Math.Max(c.R, Math.Max(c.G, c.B));
        var min = Math.Min(c.R, Math.Min(c.G, c.B));
        return max == 0 ? 0 : (max - min) / (double)max;
    }

    private static double Distance(Color a, Color b) =>
        Math.Sqrt((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B));
}
