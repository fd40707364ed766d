/*
 * Works out and applies every colour, brush and effect of the floating orb from a theme name, a
 * classic skin id, a flag code and an optional custom image path. The one public entry, Apply,
 * picks one of three branches (flag image, custom hub image, or classic palette). Each branch
 * fills the same set of locals: ring colours, shadow, caption, up/down colours and a pill brush. A
 * shared tail then pushes those locals onto the rim, memory ring, network pill, arrows and labels.
 * The private helpers are pure colour maths on byte RGB values, plus a few brush builders.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PelreLin.Desktop.Hub;
using Ctrl = System.Windows.Controls.TextBlock;
using Path = System.Windows.Shapes.Path;

namespace PelreLin.Desktop.Orb;

/// <summary>Theme tuning for the floating orb (classic palettes + flag images).</summary>
internal static class OrbBallTheme
{
    /// <summary>
    /// Five colours per skin: Mid drives the classic disc gradient and ring, Up and Down colour the
    /// network arrows on graphite discs, Light feeds the custom-image caption, and Dark becomes the
    /// down colour on non-graphite classic discs.
    /// </summary>
    internal readonly record struct SkinPalette(
        string Id,
        string Label,
        Color Light,
        Color Mid,
        Color Dark,
        Color Up,
        Color Down);

    /// <summary>
    /// Maps any input to an entry of ClassicSkins. Null or blank input becomes "blue", and the id
    /// is trimmed and lower-cased before a linear scan. For example, " Amber " becomes "amber", is
    /// renamed to "orange", and matches that entry.
    /// </summary>
    internal static SkinPalette ResolveClassic(string? skinId)
    {
        var id = string.IsNullOrWhiteSpace(skinId) ? "blue" : skinId.Trim().ToLowerInvariant();
        // Alias table for ids that have no entry of their own; any other id passes through
        // unchanged and is looked up as is.
        id = id switch
        {
            "amber" => "orange",
            "rose-old" => "rose",
            "indigo-old" => "indigo",
            _ => id,
        };
        foreach (var s in ClassicSkins)
            if (s.Id == id) return s;
        // Unknown ids fall back to the blue entry, so callers always get a palette; First would
        // throw only if "blue" were removed from the array.
        return ClassicSkins.First(s => s.Id == "blue");
    }

    /// <summary>
    /// Canonical id for storage or comparison, e.g. "rose-old" gives "rose" and an unknown "foo"
    /// gives "blue".
    /// </summary>
    internal static string NormalizeSkinId(string? skinId) => ResolveClassic(skinId).Id;

    /// <summary>
    /// Formats Mid as uppercase "#RRGGBB" and drops alpha; the blue skin gives "#3B82F6".
    /// </summary>
    internal static string MidHex(SkinPalette skin) =>
        $"#{skin.Mid.R:X2}{skin.Mid.G:X2}{skin.Mid.B:X2}";

    /// <summary>
    /// Exact, case-sensitive match, so pass an id already normalised by ResolveClassic (Apply
    /// passes bg.Id).
    /// </summary>
    internal static bool IsGraphiteDisc(string? skinId) =>
        skinId is "blue" or "dark" or "black" or "midnight";

    /// <summary>Classic skins.</summary>
    internal static readonly SkinPalette[] ClassicSkins =
    [
        new("white", "默认白", Hex("#F8FAFC"), Hex("#E2E8F0"), Hex("#94A3B8"), Hex("#60A5FA"), Hex("#38BDF8")),
        new("blue", "经典蓝", Hex("#5B8DEF"), Hex("#3B82F6"), Hex("#1D4ED8"), Hex("#50E3C2"), Hex("#7DD3FC")),
        new("red", "经典红", Hex("#FCA5A5"), Hex("#EF4444"), Hex("#B91C1C"), Hex("#FECACA"), Hex("#FCA5A5")),
        new("black", "酷炫黑", Hex("#475569"), Hex("#1E293B"), Hex("#020617"), Hex("#94A3B8"), Hex("#64748B")),
        new("green", "翡翠绿", Hex("#6EE7B7"), Hex("#34D399"), Hex("#059669"), Hex("#A7F3D0"), Hex("#6EE7B7")),
        new("orange", "琥珀金", Hex("#FDBA74"), Hex("#FB923C"), Hex("#EA580C"), Hex("#FDE68A"), Hex("#FDBA74")),
        new("pink", "樱花粉", Hex("#F9A8D4"), Hex("#EC4899"), Hex("#BE185D"), Hex("#FBCFE8"), Hex("#F9A8D4")),
        new("purple", "暮光紫", Hex("#C4B5FD"), Hex("#8B5CF6"), Hex("#6D28D9"), Hex("#DDD6FE"), Hex("#C4B5FD")),
        new("cyan", "海洋青", Hex("#67E8F9"), Hex("#22D3EE"), Hex("#0891B2"), Hex("#A5F3FC"), Hex("#67E8F9")),
        new("mint", "薄荷绿", Hex("#A7F3D0"), Hex("#10B981"), Hex("#047857"), Hex("#6EE7B7"), Hex("#34D399")),
        new("gold", "鎏金", Hex("#FDE68A"), Hex("#F59E0B"), Hex("#B45309"), Hex("#FEF3C7"), Hex("#FBBF24")),
        new("indigo", "靛蓝", Hex("#A5B4FC"), Hex("#6366F1"), Hex("#3730A3"), Hex("#C7D2FE"), Hex("#818CF8")),
        new("coral", "珊瑚橙", Hex("#FDBA74"), Hex("#F97316"), Hex("#C2410C"), Hex("#FED7AA"), Hex("#FB923C")),
        new("sky", "天空蓝", Hex("#7DD3FC"), Hex("#0EA5E9"), Hex("#0369A1"), Hex("#BAE6FD"), Hex("#38BDF8")),
        new("violet", "丁香紫", Hex("#E9D5FF"), Hex("#A855F7"), Hex("#7E22CE"), Hex("#F3E8FF"), Hex("#C084FC")),
        new("lime", "青柠", Hex("#D9F99D"), Hex("#84CC16"), Hex("#4D7C0F"), Hex("#ECFCCB"), Hex("#A3E635")),
        new("teal", "孔雀绿", Hex("#5EEAD4"), Hex("#14B8A6"), Hex("#0F766E"), Hex("#99F6E4"), Hex("#2DD4BF")),
        new("rose", "玫瑰红", Hex("#FECDD3"), Hex("#F43F5E"), Hex("#BE123C"), Hex("#FFE4E6"), Hex("#FB7185")),
        new("dark", "石墨灰", Hex("#64748B"), Hex("#475569"), Hex("#1E293B"), Hex("#94A3B8"), Hex("#64748B")),
        new("midnight", "午夜蓝", Hex("#1E3A8A"), Hex("#1E40AF"), Hex("#0F172A"), Hex("#60A5FA"), Hex("#3B82F6")),
    ];

    /// <summary>
    /// Element parameters before discVisual are used without a null check unless noted below, so
    /// the caller must supply them. discFace.Width must already hold the disc size, because flag
    /// bitmaps are rendered to it. Calling again with a different theme resets what the previous
    /// call changed.
    /// </summary>
    internal static void Apply(
        string? theme,
        string? skinId,
        string? flagCode,
        Ellipse discFace,
        Ellipse discRim,
        Ellipse discShadow,
        Ellipse memRingTrack,
        Path memRingPath,
        Path memRingHighlight,
        Ellipse flagScrim,
        System.Windows.Controls.Border memTextPlate,
        System.Windows.Controls.Border netPill,
        System.Windows.Controls.Border netPillSoft,
        Path netUp,
        Path netDown,
        Ctrl netUpText,
        Ctrl netDownText,
        System.Windows.Controls.Border netDivider,
        OutlinedTextBlock memNumText,
        OutlinedTextBlock memCaptionText,
        FrameworkElement memNormalPanel,
        FrameworkElement? discVisual = null,
        double dpiScale = 1.0,
        string? avatarPath = null,
        System.Windows.Controls.Image? discFlagImage = null)
    {
        // Blank theme means "default"; only the exact value "flag" after trim and lower-casing
        // selects the flag branch.
        var themeKey = string.IsNullOrWhiteSpace(theme) ? "default" : theme.Trim().ToLowerInvariant();
        // "worldcup" gets no branch of its own and renders as the classic theme.
        if (themeKey == "worldcup")
        {
            themeKey = "default";
        }
        var flagTheme = themeKey == "flag";
        // Missing flag codes fall back to "cn" so the flag branch always has a code to sample.
        var code = string.IsNullOrWhiteSpace(flagCode) ? "cn" : flagCode.Trim().ToLowerInvariant();

        // The custom image branch is taken only when not in flag theme and the store reports the
        // avatar file exists; the flag theme wins if both apply.
        var hubCustomGlyph = !flagTheme && HubSkinBackgroundStore.Exists(avatarPath);
        if (flagScrim != null)
        {
            flagScrim.Visibility = Visibility.Collapsed;
        }
        // 完全去掉灰圆底托。
        if (memTextPlate != null)
        {
            memTextPlate.Visibility = Visibility.Collapsed;
            memTextPlate.Effect = null;
        }
        if (memNormalPanel != null)
        {
            // Classic discs shift the text panel one pixel right, while image-filled discs keep it
            // centred.
            memNormalPanel.Margin = flagTheme || hubCustomGlyph
                ? new Thickness(0)
                : new Thickness(1, 0, 0, 0);
        }

        // Turns off layout rounding and pixel snapping on the disc so scaled images and gradients
        // render smoothly.
        ApplyDiscPixelAlign(flagTheme || hubCustomGlyph, discFace, discVisual);

        // Clears any flag image left by an earlier flag-theme call. Without this, the old image
        // would stay visible over the disc and the face would remain collapsed.
        if (!flagTheme && discFlagImage != null)
        {
            discFlagImage.Source = null;
            discFlagImage.Visibility = Visibility.Collapsed;
            discFace.Visibility = Visibility.Visible;
        }

        // Each of the three branches must assign all of these, which the compiler's
        // definite-assignment rule enforces.
        Color ringTop, shadow, ringMid, ringUp, ringDown, caption;
        Brush pillBrush;
        double netPillLuma;

        if (flagTheme)
        {
            // The bitmap is rendered for the disc width times dpiScale. The image element path is
            // used only when both the bitmap and the Image element exist.
            var imageSource = FlagAssets.CreateOrbBitmap(code, discFace.Width, dpiScale);
            if (imageSource is not null && discFlagImage is not null)
            {
                discFlagImage.Source = imageSource;
                discFlagImage.Visibility = Visibility.Visible;
                FlagAssets.PreferOrbBakedScaling(discFlagImage);
                discFace.Visibility = Visibility.Collapsed;
                // The face is hidden and also cleared so its fill and mask cannot show around the
                // image edges.
                discFace.Fill = System.Windows.Media.Brushes.Transparent;
                discFace.OpacityMask = null;
            }
            else
            {
                if (discFlagImage != null)
                {
                    discFlagImage.Source = null;
                    discFlagImage.Visibility = Visibility.Collapsed;
                }
                discFace.Visibility = Visibility.Visible;
                // Second path: paint the flag as the ellipse fill with the soft mask; if no brush
                // is available either, a fixed three-stop gradient is used.
                var brush = FlagAssets.CreateOrbBrush(code, discFace.Width, dpiScale);
                if (brush is not null)
                {
                    discFace.Fill = brush;
                    discFace.OpacityMask = SoftEdgeOpacityMask();
                    FlagAssets.PreferOrbBakedScaling(discFace);
                }
                else
                {
                    discFace.Fill = FaceGradient(Hex("#F87171"), Hex("#DE2910"), Hex("#991B1B"));
                    discFace.OpacityMask = SoftEdgeOpacityMask();
                }
            }
            // Colours sampled from the flag feed the pill and arrows; the text-backdrop sample
            // supplies luma and variance for the memory text outline.
            var samp = FlagAssets.SampleTailPalette(code);
            var tb = FlagAssets.SampleTextBackdrop(code);
            ringTop = Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF);
            shadow = Hex("#1E293B");
            // The pill takes a desaturated flag tint mixed only 22% and 18% into dark bases, so it
            // stays dark whatever the flag colours.
            var pillTint = SoftenFlagTint(samp.PillTop);
            var pillTint2 = SoftenFlagTint(samp.PillBot);
            var pillTop = Blend(Hex("#1F2937"), pillTint, 0.22);
            var pillBot = Blend(Hex("#111827"), pillTint2, 0.18);
            // Arrows must read on the dark pill, so each is lightened toward white by
            // ContrastOnDark against its own half of the gradient.
            ringUp = ContrastOnDark(samp.Up, pillTop);
            ringDown = ContrastOnDark(samp.Down, pillBot);
            // Flags whose two sampled colours end up nearly equal (RGB distance under 36) get a
            // down colour rotated 28 degrees in hue, which is then re-contrasted.
            if (ColorDistance(ringUp, ringDown) < 36)
            {
                ringDown = ShiftHue(ringUp, 28);
                ringDown = ContrastOnDark(ringDown, pillBot);
            }
            ringMid = Hex("#FBBF24");
            caption = Hex("#FFF3C4");
            // Strong outline is forced when backdrop variance is at least 0.02; ApplyMemTextColors
            // also counts variance of 0.018 or more as busy.
            ApplyMemTextColors(memNumText, memCaptionText, tb.Luma, tb.Variance, Darken(samp.Up, 0.12), tb.Variance >= 0.02);
            pillBrush = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(pillTop, 0),
                    new(pillBot, 1),
                },
                new Point(0.5, 0),
                new Point(0.5, 1));
        }
        else if (hubCustomGlyph)
        {
            // On load failure a neutral grey gradient stands in, so the disc is never left
            // unfilled.
            var loaded = HubSkinBackgroundStore.TryLoad(avatarPath, 320);
            if (loaded is not null)
            {
                var fill = new ImageBrush(loaded)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                };
                // Frozen so the brush can be shared and skips change tracking.
                fill.Freeze();
                discFace.Fill = fill;
                discFace.OpacityMask = SoftEdgeOpacityMask();
            }
            else
            {
                discFace.Fill = FaceGradient(Hex("#64748B"), Hex("#334155"), Hex("#1E293B"));
                discFace.OpacityMask = SoftEdgeOpacityMask();
            }
            var skin = ResolveClassic(skinId);
            ringTop = Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF);
            shadow = Hex("#1E293B");
            ringUp = skin.Up;
            ringDown = skin.Down;
            ringMid = skin.Mid;
            // Caption is the skin's Light colour moved 35% toward white.
            caption = Blend(skin.Light, Hex("#FFFFFF"), 0.35);
            // Variance 0.04 is at least 0.018 and strongOutline is true, so custom images always
            // get white text with the heavy black outline.
            ApplyMemTextColors(memNumText, memCaptionText, 0.35, 0.04, skin.Mid, true);
            var custTop = Hex("#1F2937");
            var custBot = Hex("#111827");
            pillBrush = new LinearGradientBrush(
                new GradientStopCollection { new(custTop, 0), new(custBot, 1) },
                new Point(0.5, 0), new Point(0.5, 1));
        }
        else
        {
            var bg = ResolveClassic(skinId);
            Color disc1, disc2, disc3;
            // Graphite skins ignore their palette for the disc and use fixed greys, and white uses
            // fixed pale greys. Other skins derive three stops from Mid: for blue, red channel 59
            // is lightened 12% to 82 and darkened 16% to 49.
            if (IsGraphiteDisc(bg.Id))
            {
                disc1 = Hex("#3A3F4A");
                disc2 = Hex("#2A2D34");
                disc3 = Hex("#22252C");
            }
            else if (bg.Id == "white")
            {
                disc1 = Hex("#F8FAFC");
                disc2 = Hex("#E2E8F0");
                disc3 = Hex("#CBD5E1");
            }
            else
            {
                disc1 = Lighten(bg.Mid, 0.12);
                disc2 = bg.Mid;
                disc3 = Darken(bg.Mid, 0.16);
            }
            ringTop = Color.FromArgb(0x48, 0xFF, 0xFF, 0xFF);
            shadow = Hex("#2A2D34");
            discFace.Fill = FaceGradient(disc1, disc2, disc3);
            discFace.OpacityMask = SoftEdgeOpacityMask();
            // On the white skin Mid is too pale for the ring, so the Up colour is used instead.
            if (bg.Id == "white")
            {
                ringMid = bg.Up;
                caption = Lighten(bg.Up, 0.35);
            }
            else
            {
                ringMid = bg.Mid;
                caption = Lighten(bg.Mid, 0.45);
            }
            // Classic discs report zero variance, so the heavy outline comes only from a mid-tone
            // disc (luma strictly between 0.35 and 0.65). The white skin's middle stop scores
            // about 0.91, giving dark text with a white stroke.
            ApplyMemTextColors(memNumText, memCaptionText, RelativeLuma(disc2),
                0, bg.Id == "white" ? Darken(bg.Up, 0.15) : Darken(bg.Mid, 0.22),
                RelativeLuma(disc2) is > 0.35 and < 0.65);
            // Graphite discs get a solid dark pill with palette arrows. Other skins get a pale
            // pill gradient built from disc2, with darker arrows taken from the skin.
            if (IsGraphiteDisc(bg.Id))
            {
                ringUp = bg.Up;
                ringDown = bg.Down;
                pillBrush = new SolidColorBrush(Hex("#1F2937"));
            }
            else
            {
                ringUp = Darken(bg.Mid, 0.08);
                ringDown = bg.Dark;
                var top = Blend(Lighten(disc2, 0.42), Hex("#FFFFFF"), 0.48);
                var bot = Blend(disc2, Hex("#F1F5F9"), 0.32);
                pillBrush = new LinearGradientBrush(
                    new GradientStopCollection { new(top, 0), new(bot, 1) },
                    new Point(0.5, 0), new Point(0.5, 1));
            }
        }

        // Rim stroke fades from a faint highlight at the top to clear at 42% and to a faint dark
        // tint at the bottom, giving a lit-from-above edge.
        discRim.Stroke = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(ringTop, 0.00),
                new(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.42),
                new(Color.FromArgb(0x28, 0x00, 0x00, 0x00), 1.00),
            },
            new Point(0.5, 0),
            new Point(0.5, 1));
        discShadow.Fill = new SolidColorBrush(shadow);
        // The track is slightly more opaque over flags, whose busy images need a stronger base
        // ring.
        memRingTrack.Stroke = flagTheme
            ? new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF))
            : new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        memRingPath.Stroke = new SolidColorBrush(ringMid);
        // Small Gaussian blurs soften the ring strokes; together with the rounding settings below,
        // they keep arcs anti-aliased instead of snapped to whole pixels.
        memRingPath.Effect = new BlurEffect { Radius = 0.7, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
        memRingHighlight.Stroke = new SolidColorBrush(caption);
        memRingHighlight.Effect = new BlurEffect { Radius = 0.45, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
        memRingPath.SnapsToDevicePixels = false;
        memRingPath.UseLayoutRounding = false;
        memRingTrack.SnapsToDevicePixels = false;
        memRingTrack.UseLayoutRounding = false;
        memRingHighlight.SnapsToDevicePixels = false;
        memRingHighlight.UseLayoutRounding = false;
        RenderOptions.SetEdgeMode(memRingPath, EdgeMode.Unspecified);
        RenderOptions.SetEdgeMode(memRingTrack, EdgeMode.Unspecified);
        RenderOptions.SetEdgeMode(memRingHighlight, EdgeMode.Unspecified);

        // The same brush instance is shared by the pill and its soft copy so both always match.
        netPill.Background = pillBrush;
        netPill.BorderBrush = System.Windows.Media.Brushes.Transparent;
        netPill.BorderThickness = new Thickness(0);
        if (netPillSoft != null)
        {
            netPillSoft.Background = pillBrush;
            netPillSoft.BorderThickness = new Thickness(0);
            netPillSoft.Visibility = Visibility.Visible;
        }
        // One representative pill colour decides whether the pill counts as light (luma 0.55 or
        // more), which lightens the shadow and switches the divider to a dark tint.
        netPillLuma = RelativeLuma(SampleBrushColor(pillBrush));
        netPill.Effect = new DropShadowEffect
        {
            BlurRadius = flagTheme ? 10 : 12,
            ShadowDepth = 0,
            Opacity = netPillLuma >= 0.55 ? 0.14 : 0.20,
            Color = Hex("#000000"),
            RenderingBias = RenderingBias.Quality,
        };
        if (netDivider != null)
        {
            netDivider.Background = new SolidColorBrush(
                netPillLuma >= 0.55
                    ? Color.FromArgb(0x22, 0x0F, 0x17, 0x2A)
                    : Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
        }

        // Arrows and their texts share one colour per direction, and stale text effects are
        // cleared.
        netUp.Fill = new SolidColorBrush(ringUp);
        netDown.Fill = new SolidColorBrush(ringDown);
        if (netUpText != null)
        {
            netUpText.Foreground = new SolidColorBrush(ringUp);
            netUpText.Effect = null;
        }
        if (netDownText != null)
        {
            netDownText.Foreground = new SolidColorBrush(ringDown);
            netDownText.Effect = null;
        }
    }

    /// <summary>
    /// Solid brushes give their colour. Gradients give the stop at index Count/2, so a two-stop
    /// pill gives its bottom stop. Anything else is treated as the dark default.
    /// </summary>
    private static Color SampleBrushColor(Brush brush) => brush switch
    {
        SolidColorBrush solid => solid.Color,
        LinearGradientBrush grad when grad.GradientStops.Count > 0 =>
            grad.GradientStops[grad.GradientStops.Count / 2].Color,
        _ => Hex("#1F2937"),
    };

    /// <summary>
    /// 盘面不做设备像素对齐与布局取整。
    /// </summary>
    private static void ApplyDiscPixelAlign(bool flagTheme, Ellipse discFace, FrameworkElement? discVisual)
    {
        // Same smoothing settings for the face and, when given, its containing visual;
        // high-quality scaling matters because flag and custom images are resampled.
        discFace.UseLayoutRounding = false;
        discFace.SnapsToDevicePixels = false;
        RenderOptions.SetEdgeMode(discFace, EdgeMode.Unspecified);
        RenderOptions.SetBitmapScalingMode(discFace, BitmapScalingMode.HighQuality);

        if (discVisual != null)
        {
            discVisual.UseLayoutRounding = false;
            discVisual.SnapsToDevicePixels = false;
            RenderOptions.SetEdgeMode(discVisual, EdgeMode.Unspecified);
            RenderOptions.SetBitmapScalingMode(discVisual, BitmapScalingMode.HighQuality);
        }
    }

    /// <summary>
    /// 圆球盘面使用平滑的连续软边 mask。
    /// </summary>
    private static RadialGradientBrush SoftEdgeOpacityMask()
    {
        // Fully opaque out to 94% of the radius, then stepping down to transparent at the rim,
        // which feathers the disc edge by a few percent of its radius.
        return new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.00),
                new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.94),
                new GradientStop(Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF), 0.975),
                new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0.992),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.00),
            },
        };
    }

    /// <summary>
    /// Picks fill, stroke and halo for the number and caption. Dark text with a white stroke is
    /// used only when the backdrop is calm (not busy) and bright (luma at least 0.58). Every other
    /// case gets white text on a black stroke, thicker and with a denser halo when busy.
    /// </summary>
    private static void ApplyMemTextColors(
        OutlinedTextBlock memNum,
        OutlinedTextBlock memCaption,
        double bgLuma,
        double variance,
        System.Windows.Media.Color accent,
        bool strongOutline)
    {
        // Busy means a patterned backdrop, measured by variance or requested by the caller.
        var busy = variance >= 0.018 || strongOutline;
        Color numFill, captionFill, strokeColor, haloColor;
        double numStroke, numHalo, capStroke, capHalo;

        if (!busy && bgLuma >= 0.58)
        {
            numFill = Hex("#0F172A");
            captionFill = Hex("#334155");
            strokeColor = Hex("#FFFFFF");
            haloColor = Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF);
            numStroke = 2.2;
            capStroke = 1.8;
            numHalo = 3.6;
            capHalo = 2.8;
        }
        else
        {
            numFill = Hex("#FFFFFF");
            captionFill = Hex("#F8FAFC");
            strokeColor = Hex("#000000");
            // On a calm backdrop the halo grows more opaque above luma 0.45, where white text
            // loses contrast.
            haloColor = busy
                ? Color.FromArgb(0xA8, 0x00, 0x00, 0x00)
                : Color.FromArgb(bgLuma > 0.45 ? (byte)0x88 : (byte)0x55, 0x00, 0x00, 0x00);
            numStroke = busy ? 3.0 : bgLuma > 0.4 ? 2.6 : 2.2;
            capStroke = busy ? 2.4 : 2.0;
            numHalo = busy ? 5.0 : 4.0;
            capHalo = busy ? 4.0 : 3.2;
        }

        // Font size and weight are set here too, so the two blocks always get 17 and 8.5 point
        // text whichever branch ran.
        Apply(memNum, numFill, 17, FontWeights.Bold, numStroke, numHalo);
        Apply(memCaption, captionFill, 8.5, FontWeights.SemiBold, capStroke, capHalo);
        // Stops before the local function below, which is only a helper.
        return;

        // Local helper that hides the class's Apply; a null block is skipped.
        void Apply(OutlinedTextBlock? tb, Color fill, double size, FontWeight weight, double stroke, double halo)
        {
            if (tb == null)
                return;
            tb.Fill = new SolidColorBrush(fill);
            tb.Stroke = new SolidColorBrush(strokeColor);
            tb.HaloBrush = new SolidColorBrush(haloColor);
            tb.FontWeight = weight;
            tb.FontSize = size;
            tb.StrokeThickness = stroke;
            tb.HaloThickness = halo;
        }
    }

    /// <summary>
    /// Rec. 709 weights applied straight to 0–255 sRGB bytes without linearising, giving 0 for
    /// black and 1 for white.
    /// </summary>
    private static double RelativeLuma(Color c) =>
        (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// <summary>
    /// Linear mix from a toward b with t clamped to 0–1; the byte cast truncates and the result is
    /// always opaque.
    /// </summary>
    private static Color Blend(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Diagonal three-stop gradient running from near the top left to near the bottom right, with
    /// the middle colour just before halfway.
    /// </summary>
    private static LinearGradientBrush FaceGradient(Color top, Color mid, Color bot) =>
        new(
            new GradientStopCollection
            {
                new(top, 0),
                new(mid, 0.48),
                new(bot, 1),
            },
            new Point(0.22, 0),
            new Point(0.78, 1));

    /// <summary>
    /// Throws if the string is not a colour ColorConverter understands; the code here only passes
    /// "#RRGGBB" literals.
    /// </summary>
    private static Color Hex(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Moves each channel toward 255 by the given fraction and keeps alpha; 100 lightened by 0.5
    /// gives 177.
    /// </summary>
    private static Color Lighten(Color c, double amount) =>
        Color.FromArgb(
            c.A,
            (byte)Math.Clamp(c.R + (255 - c.R) * amount, 0, 255),
            (byte)Math.Clamp(c.G + (255 - c.G) * amount, 0, 255),
            (byte)Math.Clamp(c.B + (255 - c.B) * amount, 0, 255));

    /// <summary>
    /// Scales each channel toward 0; 200 darkened by 0.12 gives 176.
    /// </summary>
    private static Color Darken(Color c, double amount) =>
        Color.FromArgb(
            c.A,
            (byte)Math.Clamp(c.R * (1 - amount), 0, 255),
            (byte)Math.Clamp(c.G * (1 - amount), 0, 255),
            (byte)Math.Clamp(c.B * (1 - amount), 0, 255));

    /// <summary>旗帜取样色先去饱和。</summary>
    private static Color SoftenFlagTint(Color c)
    {
        // Grey level from the same luma weights as RelativeLuma, then a 35% pull toward that grey.
        var gray = (byte)Math.Clamp(
            0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B, 0, 255);
        return Blend(c, Color.FromRgb(gray, gray, gray), 0.35);
    }

    private static Color ContrastOnDark(Color fg, Color bg)
    {
        // Two lightening passes, then a 55% blend toward near-white if the colour is still dim or
        // within 90 of the background. Pure red goes to (255,89,89), luma about 0.49, then to
        // (255,163,163), luma about 0.72, and passes if it is far enough from bg.
        var v = Lighten(fg, 0.35);
        if (RelativeLuma(v) < 0.62)
            v = Lighten(v, 0.45);
        if (RelativeLuma(v) < 0.7 || ColorDistance(v, bg) < 90)
            v = Blend(v, Hex("#F8FAFC"), 0.55);
        return v;
    }

    /// <summary>
    /// Plain Euclidean distance on RGB bytes, from 0 up to about 442 for black against white.
    /// </summary>
    private static double ColorDistance(Color a, Color b)
    {
        var dr = a.R - b.R;
        var dg = a.G - b.G;
        var db = a.B - b.B;
        return Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    private static Color ShiftHue(Color c, double degrees)
    {
        // Saturation is clamped to 0.35–0.85 and lightness to 0.55–0.82, so the shifted colour is
        // never grey or dark even if the input was.
        RgbToHsl(c, out var h, out var s, out var l);
        h = (h + degrees) % 360;
        if (h < 0) h += 360;
        return HslToRgb(h, Math.Clamp(s, 0.35, 0.85), Math.Clamp(l, 0.55, 0.82));
    }

    /// <summary>
    /// Standard RGB to HSL with hue in degrees from 0 to 360 and s, l in 0–1; grey inputs return
    /// hue and saturation 0.
    /// </summary>
    private static void RgbToHsl(Color c, out double h, out double s, out double l)
    {
        var r = c.R / 255.0;
        var g = c.G / 255.0;
        var b = c.B / 255.0;
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2.0;
        if (Math.Abs(max - min) < 1e-6)
        {
            h = 0;
            s = 0;
            return;
        }
        var d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        if (max == r)
            h = ((g - b) / d + (g < b ? 6 : 0)) * 60;
        else if (max == g)
            h = ((b - r) / d + 2) * 60;
        else
            h = ((r - g) / d + 4) * 60;
    }

    private static Color HslToRgb(double h, double s, double l)
    {
        double r, g, b;
        // Zero saturation means a grey whose three channels all equal l.
        if (s <= 1e-6)
        {
            r = g = b = l;
        }
        else
        {
            var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            var p = 2 * l - q;
            var hk = h / 360.0;
            r = Hue(p, q, hk + 1.0 / 3);
            g = Hue(p, q, hk);
            b = Hue(p, q, hk - 1.0 / 3);
        }
        return Color.FromRgb(
            (byte)Math.Clamp(r * 255, 0, 255),
            (byte)Math.Clamp(g * 255, 0, 255),
            (byte)Math.Clamp(b * 255, 0, 255));

        // Piecewise hue ramp: t is wrapped into 0–1, then rises from p to q over the first sixth,
        // holds q to one half, falls back to p by two thirds, and stays at p after that.
        static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }
}
