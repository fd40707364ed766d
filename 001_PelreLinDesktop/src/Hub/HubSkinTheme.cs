/*
 * Builds the hub's color skins from a fixed list of official presets or from user-supplied accent
 * hex strings, and turns them into hex strings and tinted RGB values. Resolve takes a skin id plus
 * an optional accent hex, and FromConfig feeds it the two config fields. TintRgb then blends a
 * background color toward the chosen accent.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

// 中枢换肤：强调色 + 背景染色 + Orb 取色

namespace PelreLin.Desktop.Hub;

public static class HubSkinTheme
{
    public const string CustomId = "custom";
    public const string PhotoId = "photo";
    private const string DefaultCustomHex = "#0EA5E9";

    /// <param name="Accent">Tint / Orb / 焦点 — 用户自选强调色。</param>
    /// <param name="Preview">色票预览。</param>
    /// <param name="TintStrength">背景染色强度 0~1。</param>
    public readonly record struct Skin(
        string Id,
        string Label,
        Color Accent,
        Color Preview,
        double TintStrength);

    /// <summary>
    /// Official[0] is the fallback for blank or unknown ids. Its TintStrength of 0 makes TintRgb
    /// return colors unchanged.
    /// </summary>
    public static readonly Skin[] Official =
    {
        new() { Id = "default", Label = "默认", Accent = Hex("#007AFF"), Preview = Hex("#F1F5F9"), TintStrength = 0 },
        new() { Id = "red", Label = "经典红", Accent = Hex("#EC4141"), Preview = Hex("#EC4141"), TintStrength = 0.22 },
        new() { Id = "black", Label = "酷炫黑", Accent = Hex("#94A3B8"), Preview = Hex("#1E293B"), TintStrength = 0.08 },
        new() { Id = "blue", Label = "经典蓝", Accent = Hex("#3B82F6"), Preview = Hex("#3B82F6"), TintStrength = 0.18 },
        new() { Id = "purple", Label = "暮光紫", Accent = Hex("#8B5CF6"), Preview = Hex("#8B5CF6"), TintStrength = 0.2 },
        new() { Id = "green", Label = "翡翠绿", Accent = Hex("#10B981"), Preview = Hex("#10B981"), TintStrength = 0.18 },
        new() { Id = "orange", Label = "活力橙", Accent = Hex("#F97316"), Preview = Hex("#F97316"), TintStrength = 0.18 },
        new() { Id = "pink", Label = "樱花粉", Accent = Hex("#EC4899"), Preview = Hex("#EC4899"), TintStrength = 0.18 },
        new() { Id = "cyan", Label = "海洋青", Accent = Hex("#06B6D4"), Preview = Hex("#06B6D4"), TintStrength = 0.18 },
        new() { Id = "gold", Label = "鎏金", Accent = Hex("#F59E0B"), Preview = Hex("#F59E0B"), TintStrength = 0.16 },
        new() { Id = "indigo", Label = "靛蓝", Accent = Hex("#6366F1"), Preview = Hex("#6366F1"), TintStrength = 0.2 },
        new() { Id = "rose", Label = "玫瑰红", Accent = Hex("#F43F5E"), Preview = Hex("#F43F5E"), TintStrength = 0.18 },
    };

    /// <summary>
    /// The id is trimmed and compared ignoring case, so " Custom " matches and null gives false.
    /// </summary>
    public static bool IsCustom(string? id) =>
        string.Equals(id?.Trim(), CustomId, StringComparison.OrdinalIgnoreCase);

    public static bool IsPhoto(string? id) =>
        string.Equals(id?.Trim(), PhotoId, StringComparison.OrdinalIgnoreCase);

    public static Skin MakeCustom(string? accentHex)
    {
        var accent = ParseAccent(accentHex);
        return new Skin
        {
            Id = CustomId,
            Label = "按钮颜色自定义",
            Accent = accent,
            Preview = accent,
            TintStrength = 0.2,
        };
    }

    /// <summary>
    /// TintRgb never tints a photo skin, whatever TintStrength it carries.
    /// </summary>
    public static Skin MakePhoto(string? accentHex)
    {
        var accent = ParseAccent(accentHex);
        return new Skin
        {
            Id = PhotoId,
            Label = "自选照片",
            Accent = accent,
            Preview = accent,
            TintStrength = 0.04,
        };
    }

    /// <summary>解析皮肤。</summary>
    public static Skin Resolve(string? id, string? customAccentHex = null)
    {
        // Photo and custom are checked before the preset lookup, so both carry the caller's accent
        // instead of a preset one.
        if (IsPhoto(id))
            return MakePhoto(customAccentHex);
        if (IsCustom(id))
            return MakeCustom(customAccentHex);
        // Preset lookup is lowercased and trimmed, so " Red" finds the "red" preset.
        var key = string.IsNullOrWhiteSpace(id) ? "default" : id.Trim().ToLowerInvariant();
        foreach (var s in Official)
        {
            if (s.Id == key)
                return s;
        }

        return Official[0];
    }

    public static Skin FromConfig(Services.AppConfig? cfg) =>
        Resolve(cfg?.HubSkin, cfg?.HubSkinCustomAccent);

    /// <summary>
    /// Unknown ids normalize to "default" because Resolve falls back to Official[0].
    /// </summary>
    public static string NormalizeId(string? id)
    {
        if (IsPhoto(id)) return PhotoId;
        if (IsCustom(id)) return CustomId;
        return Resolve(id).Id;
    }

    /// <summary>
    /// Alpha is dropped, so a parsed #AARRGGBB accent comes back as six digits.
    /// </summary>
    public static string AccentHex(Skin skin) =>
        $"#{skin.Accent.R:X2}{skin.Accent.G:X2}{skin.Accent.B:X2}";

    public static string AccentArgb(Skin skin, byte alpha) =>
        $"#{alpha:X2}{skin.Accent.R:X2}{skin.Accent.G:X2}{skin.Accent.B:X2}";

    public static string PreviewHex(Skin skin) =>
        $"#{skin.Preview.R:X2}{skin.Preview.G:X2}{skin.Preview.B:X2}";

    /// <summary>
    /// Round-trips through ParseAccent, so "ff0000" becomes "#FF0000" and invalid input becomes
    /// "#0EA5E9".
    /// </summary>
    public static string NormalizeAccentHex(string? hex) =>
        AccentHex(MakeCustom(hex));

    public static (byte r, byte g, byte b) TintRgb(byte r, byte g, byte b, Skin skin)
    {
        var a = Math.Clamp(skin.TintStrength, 0, 1);
        // Strengths at or below 0.001 count as no tint.
        if (a <= 0.001 || IsPhoto(skin.Id))
            return (r, g, b);

        // The black skin darkens the color instead of mixing toward its accent. With a=0.08 the
        // factor is 1-0.028=0.972, so 200 becomes 194 after truncation.
        if (skin.Id == "black")
        {
            const double blackMix = 0.35;
            return ((byte)(r * (1 - a * blackMix)),
                    (byte)(g * (1 - a * blackMix)),
                    (byte)(b * (1 - a * blackMix)));
        }

        // For example, the red skin with r=255, accent R=236 and a=0.22 gives 255-19*0.22=250.82,
        // which truncates to 250.
        return (Lerp(r, skin.Accent.R, a), Lerp(g, skin.Accent.G, a), Lerp(b, skin.Accent.B, a));
    }

    public static Color ParseAccent(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return Hex(DefaultCustomHex);
        try
        {
            var s = hex.Trim();
            // A leading '#' is optional. Only #RRGGBB or #AARRGGBB lengths pass, so short forms
            // like "#FFF" fall back to the default.
            if (!s.StartsWith('#'))
                s = "#" + s;
            if (s.Length != 7 && s.Length != 9)
                return Hex(DefaultCustomHex);
            return (Color)ColorConverter.ConvertFromString(s);
        }
        catch
        {
            return Hex(DefaultCustomHex);
        }
    }

    /// <summary>
    /// The result is clamped to 0–255 and then truncated toward zero, not rounded.
    /// </summary>
    private static byte Lerp(byte a, byte b, double t) =>
        (byte)Math.Clamp(a + (b - a) * t, 0, 255);

    /// <summary>
    /// No fallback here: a bad string throws, so callers pass only fixed literals.
    /// </summary>
    private static Color Hex(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);
}
