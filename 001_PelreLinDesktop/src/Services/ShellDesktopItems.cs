/*
 * Lists, recognises, normalises and opens Explorer's virtual desktop items, which are identified
 * only by the CLSIDs in Known. A shell path is any string starting with "shell:" or "::{". ClsidOf
 * takes the text after the first "::{" and matches it against Known, and PathOf rebuilds the
 * canonical "shell:::" form. Because of this, comparison, existence checks and display names all
 * go through that table. Whether an item shows on the desktop comes from the per-user
 * HideDesktopIcons registry values.
 */
using Microsoft.Win32;

namespace PelreLin.Desktop.Services;

/// <summary>
/// The virtual items Explorer can show on the desktop (此电脑, 回收站 …), as <c>shell:::{GUID}</c> paths.
/// </summary>
public static class ShellDesktopItems
{
    /// <summary>
    /// Only these CLSIDs are recognised; for any other, ClsidOf returns null and Exists is false.
    /// </summary>
    private static readonly (string Clsid, string Name)[] Known =
    [
        ("{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "此电脑"),
        ("{645FF040-5081-101B-9F08-00AA002F954E}", "回收站"),
        ("{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", "控制面板"),
        ("{59031a47-3f72-44a7-89c5-5595fe6b30ee}", "用户文件夹"),
        ("{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "网络"),
    ];

    /// <summary>
    /// The one item treated as shown when the registry sets no value.
    /// </summary>
    private const string RecycleBin = "{645FF040-5081-101B-9F08-00AA002F954E}";
    private const string HideIconsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

    /// <summary>Adds the shell items Explorer shows on the desktop (value 0 = shown; with none set only the Recycle Bin).</summary>
    public static void AppendToScan(List<DesktopItem> items, HashSet<string> seen)
    {
        foreach (var (clsid, name) in Known)
        {
            if (!IsShownOnDesktop(clsid))
                continue;
            var path = PathOf(clsid);
            // Add returns false for a path already in seen, so an item found earlier in the scan
            // is not listed twice.
            if (seen.Add(path))
                items.Add(new DesktopItem { Path = path, Name = name, Kind = DesktopItemKind.Folders, IsDirectory = true });
        }
    }

    /// <summary>
    /// "shell:" matches in any case; "::{" needs no case rules.
    /// </summary>
    public static bool IsShellPath(string? path) =>
        path != null && (path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                         || path.StartsWith("::{", StringComparison.Ordinal));

    public static void Open(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = TryNormalize(path, out var normalized) ? normalized : path,
                UseShellExecute = true,
            });
        }
        catch { /* best effort */ }
    }

    /// <summary>Shell paths become <c>shell:::{GUID}</c>; file paths their full path without a trailing separator.</summary>
    public static bool TryNormalize(string? path, out string normalized)
    {
        normalized = "";
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var trimmed = path.Trim();
        if (IsShellPath(trimmed))
        {
            var clsid = ClsidOf(trimmed);
            // An unknown CLSID keeps the trimmed text unchanged but still counts as normalised.
            normalized = clsid != null ? PathOf(clsid) : trimmed;
            return true;
        }
        try
        {
            var full = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(full);
            // Trailing separators are removed except on a bare root. Example: "C:\" stays as is,
            // while "C:\Users\" becomes "C:\Users".
            normalized = full.Length > (root?.Length ?? 0)
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : full;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Exists(string path) =>
        IsShellPath(path) ? ClsidOf(path) != null : File.Exists(path) || Directory.Exists(path);

    public static string DisplayName(string path)
    {
        if (IsShellPath(path))
        {
            var clsid = ClsidOf(path);
            // With no match, FirstOrDefault gives a default tuple whose Name is null, so the path
            // itself is shown.
            return Known.FirstOrDefault(k => string.Equals(k.Clsid, clsid, StringComparison.OrdinalIgnoreCase)).Name ?? path;
        }
        var name = Path.GetFileNameWithoutExtension(path);
        // Example: "report.pdf" gives "report". A name such as ".gitignore" has an empty stem, so
        // the full file name is used.
        return string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name;
    }

    private static string PathOf(string clsid) => "shell:::" + clsid;

    /// <summary>The known CLSID named in a shell path, in its canonical spelling, or null.</summary>
    private static string? ClsidOf(string path)
    {
        var marker = path.IndexOf("::{", StringComparison.Ordinal);
        if (marker < 0)
            return null;
        // Skips "::" and keeps "{...}". StartsWith lets text after the GUID through, and the
        // canonical spelling comes from Known.
        var guid = path[(marker + 2)..];
        return Known.FirstOrDefault(k => guid.StartsWith(k.Clsid, StringComparison.OrdinalIgnoreCase)).Clsid;
    }

    private static bool IsShownOnDesktop(string clsid)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(HideIconsKey);
            // An integer 0 means shown and any other integer means hidden; a missing key or value
            // falls through to the default.
            if (key?.GetValue(clsid) is int hidden)
                return hidden == 0;
        }
        catch { /* no registry */ }
        // By default only the Recycle Bin is shown.
        return clsid == RecycleBin;
    }
}
