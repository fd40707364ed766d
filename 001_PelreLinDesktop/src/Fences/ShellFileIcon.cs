/*
 * Resolves a WPF ImageSource for a file, folder, archive or shell-namespace path by trying a chain
 * of Win32 shell lookups, then falling back to drawn vector icons. Get checks a case-insensitive
 * cache keyed by size and path, then calls Load. Load sends shell paths through FromShellNamespace
 * and ordinary paths through SHGetFileInfo lookups, archive-handler icons and
 * ExtractAssociatedIcon. Each candidate is screened by IsBlankish, and some also by
 * IsGenericDocument, so a pale or plain-document icon gives way to the next source. Native HICONs
 * are converted by HiconToSource into frozen bitmaps and then destroyed by the method that
 * obtained them.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelreLin.Desktop.Services;
using Microsoft.Win32;

namespace PelreLin.Desktop.Fences;

/// <summary>Windows Explorer file/folder icons for desktop fence grid.</summary>
internal static class ShellFileIcon
{
    /// <summary>
    /// Flag and attribute values passed to SHGetFileInfo and ImageList_GetIcon. The large-icon flag
    /// is zero, so asking for a large icon just means leaving out the small bit.
    /// </summary>
    private const uint ShgfiIcon = 0x000000100;
    private const uint ShgfiLargeIcon = 0x000000000;
    private const uint ShgfiSmallIcon = 0x000000001;
    private const uint ShgfiUseFileAttributes = 0x000000010;
    private const uint ShgfiSysIconIndex = 0x000004000;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeNormal = 0x00000080;
    private const uint IldNormal = 0x00000000;

    /// <summary>
    /// Keys are "L2|" or "S2|" plus the path, compared ignoring case, so one path is cached
    /// separately per size. Only non-null icons are stored, so a failed lookup is retried on the
    /// next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extensions treated as packages. For these, Load prefers an archive-handler icon or the drawn
    /// package image whenever the shell's own icon is missing, pale, or the generic document icon.
    /// </summary>
    private static readonly HashSet<string> PackageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz",
        ".msi", ".msix", ".msixbundle", ".cab", ".iso", ".img", ".apk", ".dmg", ".pkg", ".deb", ".rpm",
    };

    /// <summary>
    /// Must match the native Unicode SHFILEINFO layout, with fixed 260- and 80-character buffers,
    /// because its size is passed to SHGetFileInfo via Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// Returns zero on failure. With the system-index flag the return value is an image-list handle
    /// and iIcon holds the slot; with the icon flag, hIcon holds a new icon that the caller must
    /// destroy.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        out ShFileInfo psfi,
        uint cbFileInfo,
        uint uFlags);

    /// <summary>
    /// Returns how many icons were extracted. ExtractIconFromFile asks for one and keeps only the
    /// requested size.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(
        string lpszFile,
        int nIconIndex,
        [Out] nint[] phiconLarge,
        [Out] nint[] phiconSmall,
        uint nIcons);

    /// <summary>
    /// Returns an HRESULT, where a negative value means failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIcon(
        string? pszIconFile,
        int iIndex,
        uint uFlags,
        out nint phiconLarge,
        out nint phiconSmall,
        uint nIconSize);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern nint ImageList_GetIcon(nint himl, int i, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Returns null for null, empty or whitespace paths without touching the cache; large picks the
    /// large size, otherwise small.
    /// </summary>
    internal static ImageSource? Get(string path, bool large = true)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // The size prefix keeps the large and small results for one path apart, e.g.
        // "S2|C:\a.txt".
        var key = (large ? "L2" : "S2") + "|" + path;
        if (Cache.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }

        var icon = Load(path, large);
        if (icon != null)
        {
            Cache[key] = icon;
        }

        return icon;
    }

    /// <summary>
    /// Clears only the per-path cache. The drawn package and folder images and the cached generic
    /// document index stay.
    /// </summary>
    internal static void ClearCache() => Cache.Clear();

    private static ImageSource? Load(string path, bool large)
    {
        try
        {
            // Shell-namespace paths skip the file-system checks entirely and go through their own
            // lookup chain.
            if (ShellDesktopItems.IsShellPath(path))
            {
                return FromShellNamespace(path, large);
            }

            var isDir = Directory.Exists(path);
            var exists = isDir || File.Exists(path);
            var ext = Path.GetExtension(path);
            var isPackage = PackageExt.Contains(ext);
            // The real-file lookup runs only when the path exists; for a missing path, shell stays
            // null and later steps ask by extension.
            ImageSource? shell = exists ? FromShell(path, isDir, large, useAttrs: false) : null;

            if (isPackage)
            {
                // A package whose icon is absent, pale or the plain-text icon falls to the archive
                // handlers and then the drawn package image, so this branch never returns null.
                if (shell == null || IsBlankish(shell) || IsGenericDocument(path, false))
                {
                    var archive = FromArchiveHandler(ext, large);
                    if (archive != null)
                    {
                        return archive;
                    }

                    return PackageIcon();
                }

                return shell;
            }

            if (shell != null && !IsBlankish(shell))
            {
                return shell;
            }

            // For files with an extension, asks the shell by attributes only, which yields the
            // type's registered icon without reading the file. The result is rejected if it is the
            // generic document icon.
            if (!isDir && !string.IsNullOrEmpty(ext))
            {
                var byExt = FromShell(path, false, large, useAttrs: true);
                if (byExt != null && !IsBlankish(byExt) && !IsGenericDocument(path, isDir))
                {
                    return byExt;
                }
            }

            if (isDir)
            {
                return FolderIcon();
            }

            // Last resort is the icon associated with the file on disk, which is null if the file
            // does not exist.
            return ExtractAssociatedFallback(path) ?? (PackageExt.Contains(ext) ? PackageIcon() : null);
        }
        catch
        {
            // On any exception the fallback avoids the image-list calls. Shell paths use fixed
            // system DLL icons, folders get the drawn folder, packages get the drawn package, and
            // other files get the associated icon.
            if (ShellDesktopItems.IsShellPath(path))
            {
                return FromKnownShellDll(path, large);
            }

            var ext = Path.GetExtension(path);
            if (Directory.Exists(path))
            {
                return FolderIcon();
            }

            return PackageExt.Contains(ext) ? PackageIcon() : ExtractAssociatedFallback(path);
        }
    }

    /// <summary>
    /// Tries the "::{" part and then the full path, first as a direct icon handle and then through
    /// the system image list. Next it tries the CLSID's DefaultIcon registry entry, and finally
    /// fixed system DLL icons. Every candidate must pass IsBlankish.
    /// </summary>
    private static ImageSource? FromShellNamespace(string path, bool large)
    {
        var parseName = ToShellParseName(path);

        foreach (var candidate in new[] { parseName, path })
        {
            var handle = FromShellIconHandle(candidate, false, large, useAttrs: false);
            if (handle != null && !IsBlankish(handle))
            {
                return handle;
            }
        }

        foreach (var candidate in new[] { parseName, path })
        {
            var byList = FromShell(candidate, false, large, useAttrs: false);
            if (byList != null && !IsBlankish(byList))
            {
                return byList;
            }
        }

        var byClsid = FromClsidDefaultIcon(parseName, large);
        if (byClsid != null && !IsBlankish(byClsid))
        {
            return byClsid;
        }

        return FromKnownShellDll(path, large);
    }

    /// <summary>
    /// Returns the text from the first "::{" onward, matched ignoring case; e.g. "shell:::{X}"
    /// becomes "::{X}". Paths without it come back unchanged.
    /// </summary>
    private static string ToShellParseName(string path)
    {
        var marker = path.IndexOf("::{", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
        {
            return path;
        }

        return path[marker..];
    }

    private static ImageSource? FromClsidDefaultIcon(string parseName, bool large)
    {
        // Requires a leading "::{" and at least 40 characters, i.e. "::" plus a 38-character
        // braced GUID.
        if (!parseName.StartsWith("::{", StringComparison.Ordinal) || parseName.Length < 40)
        {
            return null;
        }

        // Drops the leading "::", leaving the braced GUID used as the registry subkey name.
        var clsid = parseName[2..];
        try
        {
            // Reads the default value of HKCR\CLSID\{guid}\DefaultIcon, which is expected to hold
            // an icon location in "file,index" form.
            using var defaultIcon = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\DefaultIcon");
            var raw = defaultIcon?.GetValue(null)?.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (!TryParseIconLocation(raw, out var file, out var index))
            {
                return null;
            }

            // Quotes are stripped and %VAR% references expanded before checking that the file
            // exists.
            file = Environment.ExpandEnvironmentVariables(file.Trim('"'));
            if (!File.Exists(file))
            {
                return null;
            }

            // Tries ExtractIconEx first and SHDefExtractIcon only if that yields nothing. The
            // handle is destroyed once converted, whether or not conversion succeeds.
            var handle = ExtractIconFromFile(file, index, large);
            if (handle == nint.Zero)
            {
                handle = DefExtractIcon(file, index, large);
            }

            if (handle == nint.Zero)
            {
                return null;
            }

            try
            {
                return HiconToSource(handle);
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits at the last comma: "C:\x.dll,-5" gives file "C:\x.dll" and index -5. With no comma,
    /// or a comma at position 0, the whole string is the file and the index is 0. A non-numeric
    /// index fails the parse.
    /// </summary>
    private static bool TryParseIconLocation(string raw, out string file, out int index)
    {
        file = raw;
        index = 0;
        var comma = raw.LastIndexOf(',');
        if (comma <= 0)
        {
            return !string.IsNullOrWhiteSpace(file);
        }

        file = raw[..comma].Trim().Trim('"');
        return int.TryParse(raw[(comma + 1)..].Trim(), out index);
    }

    private static nint DefExtractIcon(string file, int index, bool large)
    {
        // Requested size is 48 px for large and 16 px for small.
        var size = (uint)(large ? 48 : 16);
        var hr = SHDefExtractIcon(file, index, 0, out var hLarge, out var hSmall, size);
        if (hr < 0)
        {
            return nint.Zero;
        }

        // Both sizes come back. This keeps the requested one and destroys the other unless it is
        // the same handle, so the caller owns exactly one icon.
        var primary = large ? hLarge : hSmall;
        var disposable = large ? hSmall : hLarge;
        if (disposable != nint.Zero && disposable != primary)
        {
            DestroyIcon(disposable);
        }

        return primary;
    }

    /// <summary>
    /// Chooses a list of icon indices from fixed substrings of the path and returns the first
    /// non-blank icon, trying imageres.dll before shell32.dll. Negative indices are resource IDs,
    /// as the Win32 extraction functions read them. Paths matching neither substring, or where
    /// every attempt fails, get the drawn folder.
    /// </summary>
    private static ImageSource? FromKnownShellDll(string path, bool large)
    {
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var imageres = Path.Combine(sys, "imageres.dll");
        var shell32 = Path.Combine(sys, "shell32.dll");

        int[] indices;
        if (path.Contains("20D04FE0", StringComparison.OrdinalIgnoreCase))
        {
            indices = new[] { -109, -104, 15 };
        }
        else if (path.Contains("645FF040", StringComparison.OrdinalIgnoreCase))
        {
            indices = new[] { -55, -54, 31, 32 };
        }
        else
        {
            return FolderIcon();
        }

        foreach (var dll in new[] { imageres, shell32 })
        {
            if (!File.Exists(dll))
            {
                continue;
            }

            foreach (var index in indices)
            {
                var handle = ExtractIconFromFile(dll, index, large);
                if (handle == nint.Zero)
                {
                    handle = DefExtractIcon(dll, index, large);
                }

                if (handle == nint.Zero)
                {
                    continue;
                }

                // The handle is destroyed even when the icon is blank and the loop moves on.
                try
                {
                    var source = HiconToSource(handle);
                    if (source != null && !IsBlankish(source))
                    {
                        return source;
                    }
                }
                finally
                {
                    DestroyIcon(handle);
                }
            }
        }

        return FolderIcon();
    }

    /// <summary>
    /// Reads the system image list: SHGetFileInfo returns the list handle with the slot in iIcon,
    /// and ImageList_GetIcon builds an icon from that slot.
    /// </summary>
    private static ImageSource? FromShell(string path, bool isDir, bool large, bool useAttrs)
    {
        var flags = ShgfiSysIconIndex | (large ? ShgfiLargeIcon : ShgfiSmallIcon);
        // A path that is neither a shell path nor present on disk is queried by attributes only,
        // since a plain query needs the item to exist.
        var missing = !ShellDesktopItems.IsShellPath(path) && !File.Exists(path) && !Directory.Exists(path);
        if (useAttrs || missing)
        {
            flags |= ShgfiUseFileAttributes;
        }

        var attr = isDir ? FileAttributeDirectory : FileAttributeNormal;
        var himl = SHGetFileInfo(path, attr, out var info,
            (uint)Marshal.SizeOf<ShFileInfo>(), flags);
        if (himl == nint.Zero)
        {
            return null;
        }

        var rawIcon = info.iIcon;
        // Only the low 24 bits are used as the image-list index; e.g. 0x01000005 becomes 5.
        var index = rawIcon & 0xFFFFFF;
        var hIcon = ImageList_GetIcon(himl, index, IldNormal);
        if (hIcon == nint.Zero)
        {
            // When the image list gives no icon, retries by asking SHGetFileInfo for an icon
            // handle directly.
            return FromShellIconHandle(path, isDir, large, useAttrs);
        }

        try
        {
            return HiconToSource(hIcon);
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    /// <summary>Namespace icons (e.g. recycle bin) return the icon in hIcon, not always iIcon.</summary>
    private static ImageSource? FromShellIconHandle(string path, bool isDir, bool large, bool useAttrs)
    {
        // Asks for hIcon itself; a zero return value or a zero handle both count as failure.
        var flags = ShgfiIcon | (large ? ShgfiLargeIcon : ShgfiSmallIcon);
        var missing = !ShellDesktopItems.IsShellPath(path) && !File.Exists(path) && !Directory.Exists(path);
        if (useAttrs || missing)
        {
            flags |= ShgfiUseFileAttributes;
        }

        var attr = isDir ? FileAttributeDirectory : FileAttributeNormal;
        if (SHGetFileInfo(path, attr, out var info, (uint)Marshal.SizeOf<ShFileInfo>(), flags) == nint.Zero ||
            info.hIcon == nint.Zero)
        {
            return null;
        }

        try
        {
            return HiconToSource(info.hIcon);
        }
        finally
        {
            // The icon in info.hIcon belongs to the caller, so it is destroyed after conversion.
            DestroyIcon(info.hIcon);
        }
    }

    /// <summary>True when the shell maps the file to the same system icon as a plain .txt file.</summary>
    private static bool IsGenericDocument(string path, bool isDir)
    {
        try
        {
            // Queries by attributes only, so only the extension of path matters, not the file's
            // content.
            var generic = GenericDocumentIndex();
            if (generic < 0)
            {
                return false;
            }

            const uint flags = ShgfiSysIconIndex | ShgfiUseFileAttributes;
            var attr = isDir ? FileAttributeDirectory : FileAttributeNormal;
            var himl = SHGetFileInfo(path, attr, out var info,
                (uint)Marshal.SizeOf<ShFileInfo>(), flags);
            return himl != nint.Zero && info.iIcon == generic;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On the first call, stores the image-list index of a ".txt" name queried by attributes, or -1
    /// if the query fails. A -1 makes IsGenericDocument always false, and the stored value is never
    /// recomputed.
    /// </summary>
    private static int GenericDocumentIndex()
    {
        if (_genericDocIndex.HasValue)
        {
            return _genericDocIndex!.Value;
        }

        const uint flags = ShgfiSysIconIndex | ShgfiUseFileAttributes;
        var himl = SHGetFileInfo("file.txt", FileAttributeNormal, out var info,
            (uint)Marshal.SizeOf<ShFileInfo>(), flags);
        _genericDocIndex = himl != nint.Zero ? info.iIcon : -1;
        return _genericDocIndex!.Value;
    }

    private static int? _genericDocIndex;

    /// <summary>
    /// Returns the associated icon of the first existing, non-blank handler executable from
    /// ArchiveHandlerExes. For .zip and .cab only, it then tries icon 0 of zipfldr.dll in the
    /// system folder; otherwise it returns null.
    /// </summary>
    private static ImageSource? FromArchiveHandler(string ext, bool large)
    {
        foreach (var exe in ArchiveHandlerExes(ext))
        {
            if (!File.Exists(exe))
            {
                continue;
            }

            var handlerIcon = ExtractAssociatedFallback(exe);
            if (handlerIcon != null && !IsBlankish(handlerIcon))
            {
                return handlerIcon;
            }
        }

        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".cab", StringComparison.OrdinalIgnoreCase))
        {
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var zipFolder = Path.Combine(sys, "zipfldr.dll");
            if (File.Exists(zipFolder))
            {
                var handle = ExtractIconFromFile(zipFolder, 0, large);
                if (handle != nint.Zero)
                {
                    try
                    {
                        var icon = HiconToSource(handle);
                        if (icon != null && !IsBlankish(icon))
                        {
                            return icon;
                        }
                    }
                    finally
                    {
                        DestroyIcon(handle);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields candidate executables under both Program Files folders and local app data;
    /// which paths appear depends on ext, and the last two are yielded for every extension. The
    /// caller checks existence.
    /// </summary>
    private static IEnumerable<string> ArchiveHandlerExes(string ext)
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (ext.Equals(".rar", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(pf, "WinRAR", "WinRAR.exe");
            yield return Path.Combine(pf86, "WinRAR", "WinRAR.exe");
        }

        if (ext.Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".xz", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".tar", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".gz", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(pf, "7-Zip", "7zFM.exe");
            yield return Path.Combine(pf86, "7-Zip", "7zFM.exe");
        }

        yield return Path.Combine(pf, "Bandizip", "Bandizip.exe");
        yield return Path.Combine(local, "Programs", "Bandizip", "Bandizip.exe");
    }

    /// <summary>
    /// Works only for files that exist, and any exception yields null. The managed Icon is disposed
    /// on leaving, after HiconToSource has built the bitmap from its handle.
    /// </summary>
    private static ImageSource? ExtractAssociatedFallback(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null)
            {
                return null;
            }

            return HiconToSource(icon.Handle);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Freezing makes the bitmap read-only so it can be cached and shared. Returns null only for a
    /// zero handle.
    /// </summary>
    private static ImageSource? HiconToSource(nint hIcon)
    {
        if (hIcon == nint.Zero)
        {
            return null;
        }

        var bmp = Imaging.CreateBitmapSourceFromHIcon(
            hIcon,
            Int32Rect.Empty,
            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        bmp.Freeze();
        return bmp;
    }

    /// <summary>True when the icon is nearly empty, mostly white, or mostly pale and colourless.</summary>
    private static bool IsBlankish(ImageSource source)
    {
        try
        {
            if (source is not BitmapSource bmp)
            {
                return false;
            }

            // Samples at most 32x32, so larger icons are scaled down, e.g. 48x48 by a factor of
            // about 0.667. Anything under 4 px on a side counts as blank.
            var w = Math.Min(bmp.PixelWidth, 32);
            var h = Math.Min(bmp.PixelHeight, 32);
            if (w < 4 || h < 4)
            {
                return true;
            }

            var scaled = new TransformedBitmap(bmp,
                new System.Windows.Media.ScaleTransform(w / (double)bmp.PixelWidth, h / (double)bmp.PixelHeight));
            scaled.Freeze();

            // Converts to 32-bit BGRA so each pixel is four bytes in B, G, R, A order, matching
            // the offsets in the loop.
            var fc = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
            fc.Freeze();

            var stride = w * 4;
            var px = new byte[stride * h];
            fc.CopyPixels(px, stride, 0);

            long opaque = 0, veryLight = 0, saturation = 0;
            // Pixels with alpha under 40 are skipped. For the rest, saturation accumulates the
            // max-minus-min channel spread, and veryLight counts pixels whose channels are all at
            // least 230.
            for (var i = 0; i < px.Length; i += 4)
            {
                byte a = px[i + 3];
                if (a < 40)
                {
                    continue;
                }

                opaque++;
                byte b = px[i], g = px[i + 1], r = px[i + 2];
                var max = Math.Max(r, Math.Max(g, b));
                var min = Math.Min(r, Math.Min(g, b));
                saturation += max - min;
                if (r >= 230 && g >= 230 && b >= 230)
                {
                    veryLight++;
                }
            }

            // Worked example with 400 opaque pixels: 280 very light (70%) is blank, while 160 very
            // light (40%) is blank only if the average spread is under 12.
            if (opaque < 8)
            {
                return true;
            }

            if (veryLight * 100 >= opaque * 70)
            {
                return true;
            }

            if (saturation / opaque < 12 && veryLight * 100 >= opaque * 40)
            {
                return true;
            }

            return false;
        }
        catch
        {
            // A failure while sampling counts as not blank, so the icon is kept.
            return false;
        }
    }

    /// <summary>
    /// Extracts one icon at index in both sizes, returns the requested one and destroys the other.
    /// Returns zero when nothing was extracted; the caller must destroy a nonzero result.
    /// </summary>
    private static nint ExtractIconFromFile(string path, int index, bool large)
    {
        var large_icons = new nint[1];
        var small_icons = new nint[1];
        var count = ExtractIconEx(path, index, large_icons, small_icons, 1);
        if (count < 1)
        {
            return nint.Zero;
        }

        var primary = large ? large_icons[0] : small_icons[0];
        var disposable = large ? small_icons[0] : large_icons[0];
        if (disposable != nint.Zero && disposable != primary)
        {
            DestroyIcon(disposable);
        }

        return primary;
    }

    /// <summary>
    /// Drawn images built lazily and reused by every later call once created.
    /// </summary>
    private static ImageSource? _packageIcon;
    private static ImageSource? _folderIcon;

    /// <summary>
    /// Draws a box in a 32-unit space: a rounded body, a darker lid band, a light vertical strip,
    /// and five dots from y 8 to 24 in steps of 4. It is frozen and cached on first use.
    /// </summary>
    private static ImageSource PackageIcon()
    {
        if (_packageIcon != null)
        {
            return _packageIcon;
        }

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
            null,
            new RectangleGeometry(new Rect(4, 6, 24, 20), 3, 3)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9)),
            null,
            new RectangleGeometry(new Rect(4, 6, 24, 7), 3, 3)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            null,
            new RectangleGeometry(new Rect(14, 4, 4, 24), 1, 1)));
        for (var y = 8; y <= 24; y += 4)
        {
            group.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                null,
                new EllipseGeometry(new System.Windows.Point(16, y), 1.6, 1.6)));
        }

        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        _packageIcon = image;
        return image;
    }

    /// <summary>
    /// Two filled paths form a folder with a tab in the same 32-unit space, frozen and cached on
    /// first use.
    /// </summary>
    private static ImageSource FolderIcon()
    {
        if (_folderIcon != null)
        {
            return _folderIcon;
        }

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            null,
            Geometry.Parse("M3,10 L3,26 L29,26 L29,12 L14,12 L12,8 L3,8 Z")));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
            null,
            Geometry.Parse("M3,12 L29,12 L29,26 L3,26 Z")));
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        _folderIcon = image;
        return image;
    }
}
