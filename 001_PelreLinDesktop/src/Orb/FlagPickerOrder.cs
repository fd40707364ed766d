/*
 * Builds the flag code list the picker shows: pinned codes first, then each entry of
 * CountryFlags.All grouped by continent in FlagContinents.Order and sorted within a group by
 * ordinal comparison of NameZh. TryAdd keeps a code only if FlagAssets.Exists accepts it and the
 * code has not been added yet, so pinned codes are not repeated in their continent groups. The
 * wallpaper list filters that result by FlagWallpaperService.HasScene, and NextWithWallpaper
 * cycles through it; both rebuild the list on every call.
 */
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Orb;

/// <summary>右键「国家/地区」子菜单与下拉选择器的展示顺序；「换国家/地区」在 <see cref="NextWithWallpaper"/> 中仅循环有场景的 <see cref="FlagWallpaperService.HasScene"/> 制旗</summary>
internal static class FlagPickerOrder
{
    /// <summary>前若干项（使用频次高，固定在最前）；其后的国家/地区先按 <see cref="FlagContinents"/> 派发顺序，再按名称字符序</summary>
    public static readonly string[] PinnedCodes = ["cn", "us", "jp", "kr", "gb", "fr", "de", "br", "au", "ru", "in", "ca", "it", "es", "sg"];

    /// <summary>下拉菜单内扁平的国家/地区代码列表（去重）</summary>
    public static IReadOnlyList<string> EnumerateDisplayable()
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in PinnedCodes)
        {
            TryAdd(c, list, seen);
        }

        foreach (var region in FlagContinents.Order)
        {
            var items = CountryFlags.All
                .Where(f => FlagContinents.Resolve(f.Code) == region.Id)
                .OrderBy(f => f.NameZh, StringComparer.Ordinal);
            foreach (var f in items)
            {
                TryAdd(f.Code, list, seen);
            }
        }

        return list;
    }

    /// <summary>在 <see cref="EnumerateWithWallpaper" /> 内按当前 code 之后循环可用壁纸</summary>
    public static string? NextWithWallpaper(string? currentCode)
    {
        var e = EnumerateWithWallpaper();
        if (e.Count == 0)
            return null;
        var u = (currentCode ?? "").Trim().ToLowerInvariant();
        var i = -1;
        for (var idx = 0; idx < e.Count; idx++)
        {
            if (string.Equals(e[idx], u, StringComparison.OrdinalIgnoreCase))
            {
                i = idx;
                break;
            }
        }

        // An unmatched or null code leaves i at -1 and yields the first entry; with [cn, us, jp]
        // and "JP", i is 2 and (2+1)%3 wraps to cn.
        return e[(i + 1) % e.Count];
    }

    /// <summary>可使用「换国家/地区」循环的壁纸列表（与 <see cref="EnumerateDisplayable" /> 顺序一致）</summary>
    public static IReadOnlyList<string> EnumerateWithWallpaper()
        => EnumerateDisplayable().Where(FlagWallpaperService.HasScene).ToList();

    private static void TryAdd(string? code, List<string> list, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(code) || !FlagAssets.Exists(code))
        {
            return;
        }

        if (!seen.Add(code))
        {
            return;
        }

        list.Add(code.Trim().ToLowerInvariant());
    }
}
