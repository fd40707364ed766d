using System.Linq;

namespace PelreLin.Desktop.Services;

/// <summary>Preset zones (Frequent / Apps / Docs / …) from one desktop scan.</summary>
public static class FenceLayoutEngine
{
    /// <summary>
    /// Turns the enabled group keys into kinds, trims them to what the scan can fill, then places
    /// one fence per kind inside the work area. The "apps", "stack" and "full" presets have their
    /// own layouts, and any other preset string uses the default layout. Each fence gets its
    /// position and size from the work area, and its contents from the scan.
    /// </summary>
    public static IReadOnlyList<FenceRectModel> Build(
        string preset,
        IReadOnlyCollection<string> enabledGroups,
        DesktopScanResult scan,
        double workLeft,
        double workTop,
        double workWidth,
        double workHeight)
    {
        // Keys that ParseGroup does not recognise come back as null and are dropped here. Distinct
        // removes repeated keys, so the same group never gets two fences.
        var enabled = enabledGroups
            .Select(ParseGroup)
            .Where(k => k.HasValue)
            .Cast<DesktopItemKind>()
            .Distinct()
            .ToList();

        // The apps preset ignores every enabled group except Frequent. It always asks for Apps,
        // even when Apps was not enabled.
        if (preset == "apps")
        {
            var pair = new List<DesktopItemKind>();
            if (enabled.Contains(DesktopItemKind.Frequent))
                pair.Add(DesktopItemKind.Frequent);
            pair.Add(DesktopItemKind.Apps);
            enabled = pair;
        }

        // Kinds with no scanned items are removed. Frequent is kept anyway because its fence never
        // lists scanned paths.
        enabled = enabled
            .Where(g => g == DesktopItemKind.Frequent || scan.Items.Any(i => i.Kind == g))
            .ToList();

        // Gives the groups for the left column: Apps is left out, Frequent comes first, and the
        // rest follow in enum order.
        List<DesktopItemKind> LeftOf(IEnumerable<DesktopItemKind> gs)
            => gs.Where(g => g != DesktopItemKind.Apps)
                 .OrderBy(g => g == DesktopItemKind.Frequent ? 0 : 1)
                 .ThenBy(g => g)
                 .ToList();

        // If filtering leaves nothing, the result is a single Apps fence, even when the scan has
        // no apps.
        if (enabled.Count == 0)
            enabled = [DesktopItemKind.Apps];

        const double gap = 24;
        const double stackGap = 16;
        // For a 1920-wide area, 614.4 is clamped to 360 for appsWidth and 537.6 to 320 for
        // stackWidth. For a 600-wide area, 192 is raised to the 240 minimum.
        var appsWidth = Math.Clamp(workWidth * 0.32, 240, 360);
        var stackWidth = Math.Clamp(workWidth * 0.28, 220, 320);
        var rects = new List<FenceRectModel>();

        switch (preset)
        {
            case "apps":
            {
                // If the scan had no apps, the filter may have left only Frequent. That kind then
                // takes the right-hand fence, and the check below stops it being added a second
                // time.
                var appsKind = enabled.Contains(DesktopItemKind.Apps) ? DesktopItemKind.Apps : enabled[0];
                // Math.Clamp throws when its minimum is above its maximum, so this needs a
                // workHeight of at least 248. Above that height the result is simply workHeight
                // minus 48.
                var appsHeight = Math.Clamp(workHeight - gap * 2, 200, workHeight - gap * 2);
                rects.Add(Make(appsKind, scan, workLeft + workWidth - appsWidth - gap, workTop + gap, appsWidth, appsHeight));
                if (enabled.Contains(DesktopItemKind.Frequent) && appsKind != DesktopItemKind.Frequent)
                {
                    var freqHeight = Math.Clamp(workHeight * 0.42, 160, 280);
                    rects.Add(Make(DesktopItemKind.Frequent, scan, workLeft + gap, workTop + gap, stackWidth, freqHeight));
                }
                break;
            }
            case "stack":
            {
                var ordered = enabled.OrderBy(g => g == DesktopItemKind.Frequent ? 0 : 1).ToList();
                var n = ordered.Count;
                // Example: a height of 1000 with three groups gives (1000 - 48 - 32) / 3 ≈ 306.7
                // per fence. The 140 floor lets a long stack run past the bottom of the work area.
                var h = Math.Max(140, (workHeight - gap * 2 - stackGap * (n - 1)) / n);
                for (var i = 0; i < n; i++)
                    rects.Add(Make(ordered[i], scan,
                        workLeft + workWidth - appsWidth - gap,
                        workTop + gap + i * (h + stackGap),
                        appsWidth,
                        h));
                break;
            }
            case "full":
            {
                // Apps, when enabled, fills the right column. Every other kind stacks down the
                // left column.
                var appsKind = enabled.Contains(DesktopItemKind.Apps)
                    ? (DesktopItemKind?)DesktopItemKind.Apps
                    : null;
                var others = LeftOf(enabled);
                if (appsKind is { } a)
                {
                    var appsHeight = Math.Clamp(workHeight - gap * 2, 200, workHeight - gap * 2);
                    rects.Add(Make(a, scan, workLeft + workWidth - appsWidth - gap, workTop + gap, appsWidth, appsHeight));
                }
                else if (enabled.Count > 0 && others.Count == 0)
                {
                    others = enabled.ToList();
                }

                var n = Math.Max(1, others.Count);
                // The left column uses a floor of 120 here, lower than the 140 the other presets
                // use.
                var h = Math.Max(120, (workHeight - gap * 2 - stackGap * (n - 1)) / Math.Max(1, others.Count));
                for (var i = 0; i < others.Count; i++)
                    rects.Add(Make(others[i], scan,
                        workLeft + gap,
                        workTop + gap + i * (h + stackGap),
                        stackWidth,
                        h));
                break;
            }
            default:
            {
                if (enabled.Contains(DesktopItemKind.Apps))
                {
                    var appsHeight = Math.Clamp(workHeight - gap * 2, 200, workHeight - gap * 2);
                    rects.Add(Make(DesktopItemKind.Apps, scan, workLeft + workWidth - appsWidth - gap, workTop + gap, appsWidth, appsHeight));
                }

                var others = LeftOf(enabled);
                if (others.Count == 0 && !enabled.Contains(DesktopItemKind.Apps))
                    others = enabled.ToList();
                var n = Math.Max(1, others.Count);
                var h = Math.Max(140, (workHeight - gap * 2 - stackGap * (n - 1)) / n);
                for (var i = 0; i < others.Count; i++)
                    rects.Add(Make(others[i], scan, workLeft + gap, workTop + gap + i * (h + stackGap), stackWidth, h));
                break;
            }
        }

        return rects;
    }

    private static FenceRectModel Make(DesktopItemKind kind, DesktopScanResult scan, double x, double y, double width, double height)
    {
        // Frequent fences start with no paths. Every other kind takes the path of each scanned
        // item of its own kind, in scan order.
        var paths = kind == DesktopItemKind.Frequent
            ? new List<string>()
            : scan.Items.Where(i => i.Kind == kind).Select(i => i.Path).ToList();
        // The Id is the enum name, a dash and 32 hex digits, cut to 16 characters. For Apps that
        // leaves 11 random hex digits.
        return new FenceRectModel
        {
            Id = $"{kind}-{Guid.NewGuid():N}".Substring(0, 16),
            Kind = KindKey(kind),
            Title = DesktopScanner.KindLabel(kind),
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Pinned = true,
            ItemPaths = paths
        };
    }

    /// <summary>
    /// KindKey gives the key that ParseGroup reads back. Downloads uses "dl", and any kind not
    /// listed falls back to "other".
    /// </summary>
    public static string KindKey(DesktopItemKind kind) => kind switch
    {
        DesktopItemKind.Frequent => "frequent",
        DesktopItemKind.Apps => "apps",
        DesktopItemKind.Docs => "docs",
        DesktopItemKind.Downloads => "dl",
        DesktopItemKind.Folders => "folders",
        _ => "other"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and an unknown key gives null.
    /// </summary>
    public static DesktopItemKind? ParseGroup(string key) => key switch
    {
        "frequent" => DesktopItemKind.Frequent,
        "apps" => DesktopItemKind.Apps,
        "docs" => DesktopItemKind.Docs,
        "dl" => DesktopItemKind.Downloads,
        "folders" => DesktopItemKind.Folders,
        "other" => DesktopItemKind.Other,
        _ => null
    };
}
