/*
 * Applies an image as the desktop wallpaper through the registry and SystemParametersInfo, and
 * keeps a one-time backup of the wallpaper that was in place before. TrySet calls
 * CaptureOriginalIfNeeded before changing anything. The backup is a copied image plus backup.json
 * in the local app-data wallpapers\original folder. TryRestoreOriginal reapplies that copy with
 * its saved style and tile values, then deletes the backup so the next TrySet captures afresh. The
 * presence of backup.json is the only marker that a backup exists.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PelreLin.Desktop.Services;

/// <summary>
/// 设置桌面壁纸：首次设置前备份系统原壁纸，可一键还原。
/// </summary>
internal static class DesktopWallpaper
{
    /// <summary>
    /// These are the SPI_SETDESKWALLPAPER and SPI_GETDESKWALLPAPER action codes. The two flags
    /// write the change to the user profile and broadcast it so the desktop repaints.
    /// </summary>
    private const int SpiSetDeskWallpaper = 0x0014;
    private const int SpiGetDeskWallpaper = 0x0073;
    private const int SpifUpdateIniFile = 0x01;
    private const int SpifSendWinIniChange = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, string? pvParam, int fWinIni);

    /// <summary>
    /// This overload is for reading: the native call fills the StringBuilder buffer with the
    /// current wallpaper path.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, StringBuilder pvParam, int fWinIni);

    /// <summary>
    /// Every read creates the folder if it is missing, so callers can write into it straight away.
    /// </summary>
    private static string StateDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelreLin",
                "wallpapers",
                "original");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string MetaPath => Path.Combine(StateDir, "backup.json");

    public static bool TrySet(string imagePath, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            error = "壁纸文件不存在。";
            return false;
        }

        try
        {
            CaptureOriginalIfNeeded();
            // Style and tile values are written before the SystemParametersInfo call, which then
            // applies the image using them.
            using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
            {
                // 10 = Fill：充满全屏，轻微按比例缩放，溢出裁剪
                desktop?.SetValue("WallpaperStyle", "10");
                desktop?.SetValue("TileWallpaper", "0");
            }

            if (!SystemParametersInfo(SpiSetDeskWallpaper, 0, imagePath, SpifUpdateIniFile | SpifSendWinIniChange))
            {
                error = $"SystemParametersInfo 失败（0x{Marshal.GetLastWin32Error():X}）。";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static void RestoreOriginalOnExit()
    {
        // The outcome is discarded. TryRestoreOriginal catches its own exceptions, so shutdown is
        // not interrupted.
        _ = TryRestoreOriginal(out _);
    }

    public static bool TryRestoreOriginal(out string? message)
    {
        message = null;
        try
        {
            if (!File.Exists(MetaPath))
            {
                message = "没有可还原的原壁纸";
                return false;
            }

            var meta = JsonSerializer.Deserialize<BackupMeta>(File.ReadAllText(MetaPath));
            // An empty backup record, or one with no image name, is deleted so that later calls
            // report no backup instead of failing again. Malformed JSON instead throws into the
            // catch below, which leaves the files in place.
            if (meta == null || string.IsNullOrWhiteSpace(meta.ImageFile))
            {
                ClearBackup();
                message = "原壁纸备份无效";
                return false;
            }

            var imagePath = Path.Combine(StateDir, meta.ImageFile);
            if (!File.Exists(imagePath))
            {
                ClearBackup();
                message = "原壁纸文件已丢失";
                return false;
            }

            using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
            {
                // Blank saved values fall back to Fill ("10") without tiling, the same values
                // TrySet applies.
                desktop?.SetValue(
                    "WallpaperStyle",
                    string.IsNullOrWhiteSpace(meta.WallpaperStyle) ? "10" : meta.WallpaperStyle);
                desktop?.SetValue(
                    "TileWallpaper",
                    string.IsNullOrWhiteSpace(meta.TileWallpaper) ? "0" : meta.TileWallpaper);
            }

            if (!SystemParametersInfo(SpiSetDeskWallpaper, 0, imagePath, SpifUpdateIniFile | SpifSendWinIniChange))
            {
                message = $"还原失败（0x{Marshal.GetLastWin32Error():X}）";
                return false;
            }

            // The backup is removed only after a successful apply, so a failed restore can be
            // retried.
            ClearBackup();
            FlagWallpaperService.ClearAppliedFlag();
            message = "已恢复原壁纸";
            return true;
        }
        catch (Exception ex)
        {
            message = "还原失败：" + ex.Message;
            return false;
        }
    }

    private static void CaptureOriginalIfNeeded()
    {
        // An existing backup is never overwritten, so repeated TrySet calls keep the wallpaper
        // from before the first one.
        if (File.Exists(MetaPath))
            return;

        var current = GetCurrentWallpaperPath();
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current))
            return;

        // 当前已是我们生成的图时不备份
        var current1 = Path.GetFullPath(current);
        var ourWallpaperRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelreLin", "wallpapers"));
        // Images under the app's wallpapers folder are skipped, except those inside the backup
        // folder itself.
        if (current1.StartsWith(ourWallpaperRoot, StringComparison.OrdinalIgnoreCase) &&
            !current1.StartsWith(Path.GetFullPath(StateDir), StringComparison.OrdinalIgnoreCase))
            return;

        var style = "10";
        var tile = "0";
        using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false))
        {
            style = desktop?.GetValue("WallpaperStyle")?.ToString() ?? style;
            tile = desktop?.GetValue("TileWallpaper")?.ToString() ?? tile;
        }

        var ext = Path.GetExtension(current);
        // The fallback covers extensionless sources such as TranscodedWallpaper, which is then
        // saved as "wallpaper.jpg". Overwrite lets an earlier stray copy be replaced.
        if (string.IsNullOrWhiteSpace(ext) || ext.Length > 8)
            ext = ".jpg";
        var imageFile = "wallpaper" + ext.ToLowerInvariant();
        var dest = Path.Combine(StateDir, imageFile);
        File.Copy(current, dest, overwrite: true);

        var meta = new BackupMeta
        {
            ImageFile = imageFile,
            WallpaperStyle = style,
            TileWallpaper = tile
        };
        File.WriteAllText(MetaPath, JsonSerializer.Serialize(meta));
    }

    /// <summary>
    /// Tries the registry WallPaper value, then SystemParametersInfo, then the theme's transcoded
    /// file. It returns the first one that names an existing file, or null.
    /// </summary>
    private static string? GetCurrentWallpaperPath()
    {
        try
        {
            using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
            var reg = desktop?.GetValue("WallPaper") as string;
            if (!string.IsNullOrWhiteSpace(reg) && File.Exists(reg))
                return reg;
        }
        catch
        {
        }

        try
        {
            var sb = new StringBuilder(512);
            // sb.Capacity (512) is passed as the buffer length in characters.
            if (SystemParametersInfo(SpiGetDeskWallpaper, sb.Capacity, sb, 0))
            {
                var path = sb.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return path;
            }
        }
        catch
        {
        }

        // 注册表与 SystemParametersInfo 都取不到时，使用主题转码文件
        try
        {
            var themePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
            if (File.Exists(themePath))
                return themePath;
        }
        catch
        {
        }

        return null;
    }

    private static void ClearBackup()
    {
        try
        {
            // The metadata file goes first, so the backup already counts as gone even if some
            // image deletions fail; errors on individual files are ignored.
            if (File.Exists(MetaPath))
                File.Delete(MetaPath);
            foreach (var f in Directory.EnumerateFiles(StateDir))
            {
                try { File.Delete(f); }
                catch { }
            }
        }
        catch
        {
        }
    }

    private sealed class BackupMeta
    {
        /// <summary>
        /// These defaults apply when a field is absent from backup.json.
        /// </summary>
        public string ImageFile { get; set; } = "";
        public string WallpaperStyle { get; set; } = "10";
        public string TileWallpaper { get; set; } = "0";
    }
}
