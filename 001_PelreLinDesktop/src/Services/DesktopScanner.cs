/*
 * Lists the user's desktop and the shared desktop, classifies each visible entry as a
 * DesktopItemKind, and returns the items sorted by name with a count per kind. Scan walks both
 * desktop roots through SafeEnumerate and drops duplicate, hidden and system entries. It then
 * hands the list and the seen-path set to ShellDesktopItems.AppendToScan before sorting and
 * counting. OpenItem and RevealInExplorer send shell paths to ShellDesktopItems and everything
 * else to the Windows shell or Explorer. KindLabel and KindAccent map each kind to a display label
 * and a hex colour.
 */
using System.IO;

namespace PelreLin.Desktop.Services;

public sealed class DesktopItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required DesktopItemKind Kind { get; init; }
    public bool IsDirectory { get; init; }
}

public sealed class DesktopScanResult
{
    public required IReadOnlyList<DesktopItem> Items { get; init; }
    public IReadOnlyDictionary<DesktopItemKind, int> Counts { get; init; } =
        new Dictionary<DesktopItemKind, int>();
}

public static class DesktopScanner
{
    private static readonly HashSet<string> AppExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lnk", ".exe", ".url", ".appref-ms", ".msc"
    };

    private static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".txt", ".md", ".rtf",
        ".csv", ".odt", ".ods"
    };

    public static DesktopScanResult Scan()
    {
        var items = new List<DesktopItem>();
        // The set ignores case, so an entry reached from both desktop roots, or one already added,
        // is listed only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in DesktopRoots())
        {
            if (!Directory.Exists(root))
                continue;
            foreach (var path in SafeEnumerate(root))
            {
                if (!seen.Add(path))
                    continue;
                // A failure reading one entry, such as a file removed mid-scan, skips just that
                // entry.
                try
                {
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.Hidden) != 0 || (attr & FileAttributes.System) != 0)
                        continue;
                    var isDir = (attr & FileAttributes.Directory) != 0;
                    // A dot-led name like ".env" has an empty name once the extension is removed,
                    // so the full file name is used instead.
                    var name = Path.GetFileNameWithoutExtension(path);
                    if (string.IsNullOrWhiteSpace(name))
                        name = Path.GetFileName(path);
                    var kind = Classify(path, isDir);
                    items.Add(new DesktopItem
                    {
                        Path = path,
                        Name = name,
                        IsDirectory = isDir,
                        Kind = kind
                    });
                }
                catch
                {
                }
            }
        }

        // 此电脑 / 回收站 / 控制面板等 Shell 项
        ShellDesktopItems.AppendToScan(items, seen);

        items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

        // Every enum value gets a key, even with zero items. Classify never yields Frequent, so
        // that count comes only from items added by AppendToScan.
        var counts = Enum.GetValues<DesktopItemKind>()
            .ToDictionary(k => k, k => items.Count(i => i.Kind == k));
        return new DesktopScanResult { Items = items, Counts = counts };
    }

    public static void OpenItem(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (ShellDesktopItems.IsShellPath(path))
        {
            ShellDesktopItems.Open(path);
            return;
        }

        // 支持 .lnk/.exe/.url 等 Shell 扩展名；ShellExecute 会跟随快捷方式启动目标程序。
        if (!File.Exists(path) && !Directory.Exists(path))
            return;
        // Unlike in RevealInExplorer, exceptions from Process.Start are not caught here and reach
        // the caller.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static void RevealInExplorer(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            if (ShellDesktopItems.IsShellPath(path))
            {
                ShellDesktopItems.Open(path);
                return;
            }

            var target = path;
            // A shortcut is replaced by its resolved target only when that target still exists, so
            // Explorer selects the real file; otherwise the shortcut itself is shown.
            if (Native.ShellShortcut.TryResolveTarget(path, out var resolved) &&
                !string.IsNullOrWhiteSpace(resolved) &&
                (File.Exists(resolved) || Directory.Exists(resolved)))
                target = resolved;

            if (Directory.Exists(target))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = target,
                    UseShellExecute = true
                });
                return;
            }

            if (File.Exists(target))
            {
                // /select opens the containing folder with the file highlighted, and the quotes
                // keep a path with spaces together as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{target}\"",
                    UseShellExecute = true
                });
            }
        }
        catch
        {
        }
    }

    private static IEnumerable<string> DesktopRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
    }

    private static IEnumerable<string> SafeEnumerate(string root)
    {
        IEnumerable<string> files;
        IEnumerable<string> dirs;
        // The enumerables are created inside try and iterated outside it, because C# forbids yield
        // return in a try block that has a catch clause. A root that cannot be listed yields
        // nothing.
        try
        {
            files = Directory.EnumerateFiles(root);
            dirs = Directory.EnumerateDirectories(root);
        }
        catch
        {
            yield break;
        }

        foreach (var f in files)
            yield return f;
        foreach (var d in dirs)
            yield return d;
    }

    private static DesktopItemKind Classify(string path, bool isDir)
    {
        if (isDir)
        {
            var name = Path.GetFileName(path);
            // Folders named Downloads or 下载 count as downloads; every other directory counts as a
            // folder.
            if (name.Equals("Downloads", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("下载", StringComparison.OrdinalIgnoreCase))
                return DesktopItemKind.Downloads;
            return DesktopItemKind.Folders;
        }

        // Lower-casing matters for the pattern test below, which is case-sensitive, unlike the two
        // sets. For example, "Setup.MSI" becomes ".msi" and is classed as Downloads.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (AppExt.Contains(ext))
            return DesktopItemKind.Apps;
        if (DocExt.Contains(ext))
            return DesktopItemKind.Docs;
        if (ext is ".zip" or ".rar" or ".7z" or ".msi" or ".msix")
            return DesktopItemKind.Downloads;
        return DesktopItemKind.Other;
    }

    public static string KindLabel(DesktopItemKind kind) => kind switch
    {
        DesktopItemKind.Frequent => "常用",
        DesktopItemKind.Apps => "程序",
        DesktopItemKind.Docs => "文档",
        DesktopItemKind.Downloads => "下载",
        DesktopItemKind.Folders => "文件夹",
        _ => "其他"
    };

    /// <summary>
    /// Unlisted kinds, including Other, fall back to the grey default colour.
    /// </summary>
    public static string KindAccent(DesktopItemKind kind) => kind switch
    {
        DesktopItemKind.Frequent => "#F472B6",
        DesktopItemKind.Apps => "#38BDF8",
        DesktopItemKind.Docs => "#FBBF24",
        DesktopItemKind.Downloads => "#34D399",
        DesktopItemKind.Folders => "#A78BFA",
        _ => "#94A3B8"
    };
}
