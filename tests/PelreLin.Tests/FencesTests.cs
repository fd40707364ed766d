/*
 * Runs the desktop fence code on a temporary desktop: DesktopScanner classifies the entries
 * FillDesktop makes, FenceLayoutEngine turns that scan into zones, AppUsageStore ranks opened
 * paths, and FenceService cleans saved layouts and titles. The scan and layout tests refill the
 * desktop first, so each starts from the same six entries.
 */
using PelreLin.Desktop.Services;
using Xunit;

namespace PelreLin.Tests;

public class FencesTests
{
    /// <summary>
    /// Lies inside the temporary home that TestHome points HOME at, so the wipe below never reaches
    /// a real desktop.
    /// </summary>
    private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Deletes every entry, then adds one file each for the Apps, Docs, Downloads and Other kinds
    /// plus two folders; the folder named Downloads is expected to count as a second Downloads
    /// item.
    /// </summary>
    private static void FillDesktop()
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(Desktop))
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, true);
            else File.Delete(entry);
        }
        File.WriteAllText(Path.Combine(Desktop, "tool.exe"), "");
        File.WriteAllText(Path.Combine(Desktop, "report.docx"), "");
        File.WriteAllText(Path.Combine(Desktop, "setup.zip"), "");
        File.WriteAllText(Path.Combine(Desktop, "notes.xyz"), "");
        Directory.CreateDirectory(Path.Combine(Desktop, "Projects"));
        Directory.CreateDirectory(Path.Combine(Desktop, "Downloads"));
    }

    [Fact]
    public void Scan_ClassifiesDesktopEntries()
    {
        FillDesktop();
        var scan = DesktopScanner.Scan();
        DesktopItemKind KindOf(string name) => scan.Items.Single(i => i.Path == Path.Combine(Desktop, name)).Kind;

        Assert.Equal(DesktopItemKind.Apps, KindOf("tool.exe"));
        Assert.Equal(DesktopItemKind.Docs, KindOf("report.docx"));
        Assert.Equal(DesktopItemKind.Downloads, KindOf("setup.zip"));
        Assert.Equal(DesktopItemKind.Downloads, KindOf("Downloads"));
        Assert.Equal(DesktopItemKind.Folders, KindOf("Projects"));
        Assert.Equal(DesktopItemKind.Other, KindOf("notes.xyz"));
        Assert.Equal(2, scan.Counts[DesktopItemKind.Downloads]);
    }

    [Theory]
    [InlineData("classic")]
    [InlineData("apps")]
    [InlineData("full")]
    [InlineData("stack")]
    public void Layout_OneZonePerGroupWithItems_InsideWorkArea(string preset)
    {
        FillDesktop();
        var scan = DesktopScanner.Scan();
        string[] groups = ["frequent", "apps", "docs", "dl", "folders", "other"];
        var zones = FenceLayoutEngine.Build(preset, groups, scan, 0, 0, 1920, 1040);

        Assert.Contains(zones, z => z.Kind == "frequent");
        Assert.Equal(zones.Count, zones.Select(z => z.Kind).Distinct().Count());
        // The apps preset yields two zones, and the other presets yield one per requested group,
        // which is six here.
        var expected = preset == "apps" ? 2 : groups.Length;
        Assert.Equal(expected, zones.Count);
        Assert.All(zones, z =>
        {
            Assert.InRange(z.X, 0, 1920 - z.Width);
            Assert.InRange(z.Y, 0, 1040 - z.Height);
            // Only the frequent zone may be empty; FillDesktop gives every other group an item.
            if (z.Kind != "frequent") Assert.NotEmpty(z.ItemPaths);
        });
    }

    [Fact]
    public void Usage_RanksMostOpenedFirst_AndDropsMissingPaths()
    {
        var dir = TestHome.NewDir();
        var a = Path.Combine(dir, "a.txt");
        var b = Path.Combine(dir, "b.txt");
        File.WriteAllText(a, "");
        File.WriteAllText(b, "");
        var usage = new AppUsageStore();
        usage.RecordOpen(a);
        usage.RecordOpen(b);
        usage.RecordOpen(b);

        // Filtering to this test's folder ignores entries the shared store may hold from other
        // tests.
        var ranked = usage.GetFrequentPaths().Where(p => p.StartsWith(dir)).ToList();
        // b was opened twice and a once, so b comes first.
        Assert.Equal([b, a], ranked);

        File.Delete(b);
        // Once b's file is gone, a fresh store omits it, even though it was opened most.
        Assert.DoesNotContain(b, new AppUsageStore().GetFrequentPaths());
    }
}

public class FenceServiceRulesTests
{
    [Fact]
    public void SavedLayoutWithNullMembers_LoadsEmptyAndUsable()
    {
        var store = new FenceLayoutStore(new LoggingService());
        // Written by hand so that Preset, EnabledGroups and one fence's ItemPaths are JSON null.
        File.WriteAllText(store.FilePath, "{\"Preset\":null,\"EnabledGroups\":null,\"Fences\":[{\"Id\":\"a\",\"ItemPaths\":null}]}");

        var layout = PelreLin.Desktop.Fences.FenceService.LoadLayout(store);

        // A null preset falls back to classic, and null lists load as empty ones.
        Assert.Equal("classic", layout.Preset);
        Assert.Empty(layout.EnabledGroups);
        Assert.Empty(layout.Fences.Single().ItemPaths);
        File.Delete(store.FilePath);
    }

    /// <summary>
    /// Titles are trimmed; a blank result or one equal to the current title gives null, and the
    /// 40-character input keeps only its first 32 characters.
    /// </summary>
    [Theory]
    [InlineData("  工作  ", "旧", "工作")]
    [InlineData("   ", "旧", null)]
    [InlineData("旧", "旧", null)]
    [InlineData("0123456789012345678901234567890123456789", "旧", "01234567890123456789012345678901")]
    public void Rename_IsTrimmedCappedAndIgnoredWhenBlank(string raw, string current, string? expected)
    {
        Assert.Equal(expected, PelreLin.Desktop.Fences.FenceService.CleanTitle(raw, current));
    }
}
