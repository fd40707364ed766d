/*
 * Checks the order in which FlagPickerOrder lists country flag codes and how it steps through
 * flags that have a wallpaper.
 */
using PelreLin.Desktop.Orb;
using Xunit;

namespace PelreLin.Tests;

public class OrbTests
{
    [Fact]
    public void FlagPicker_ListsPinnedFirst_ThenEveryShippedCodeOnce()
    {
        var codes = FlagPickerOrder.EnumerateDisplayable();

        Assert.Equal(FlagPickerOrder.PinnedCodes, codes.Take(FlagPickerOrder.PinnedCodes.Length));
        Assert.Equal(codes.Count, codes.Distinct().Count());
        // Once sorted, the listed codes match every code in CountryFlags.All, so none is missing
        // or extra.
        Assert.Equal(CountryFlags.All.Select(f => f.Code).OrderBy(c => c), codes.OrderBy(c => c));
    }

    [Fact]
    public void NextWallpaperFlag_WrapsFromLastToFirst()
    {
        var withWallpaper = FlagPickerOrder.EnumerateWithWallpaper();
        Assert.True(withWallpaper.Count > 1);

        Assert.Equal(withWallpaper[1], FlagPickerOrder.NextWithWallpaper(withWallpaper[0]));
        // The last flag's successor is the first.
        Assert.Equal(withWallpaper[0], FlagPickerOrder.NextWithWallpaper(withWallpaper[^1]));
    }
}
