/*
 * Picks a landscape photo for a flag code and sets it as the desktop wallpaper. ApplyAsync tries
 * sources in order: a bundled asset, a cache entry under seven days old, a featured Wikimedia
 * Commons link, the hosted server, then a live Commons search. Each candidate is written to a
 * per-user cache folder and rejected if IsBrokenWallpaper flags it. The chosen file is copied to
 * an "applied-" name before it is handed to DesktopWallpaper. A small text file in the same folder
 * records the last applied code, and a hosted manifest is kept in static fields for six hours.
 */
using Drawing = System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using PelreLin.Desktop.Orb;

namespace PelreLin.Desktop.Services;

/// <summary>
/// 点击国旗 → 下载该国「风景」照片并设为桌面壁纸（非旗帜图）。
/// 优先使用本地 Assets\wallpapers\{库代码}.jpg；其次缓存；再从服务器或 Wikimedia Commons 下载。
/// </summary>
internal static class FlagWallpaperService
{
    /// <summary>服务器壁纸根；可用环境变量 <c>PELRELIN_WALLPAPER_BASE</c> 覆盖到其它 CDN。</summary>
    public const string DefaultHostedBase = "http://203.0.113.10/pelrelin/wallpapers";

    /// <summary>
    /// Shared byte cap for three checks: the HEAD length probe, the streamed download, which aborts
    /// mid-transfer once exceeded, and the file-size test in IsBrokenWallpaper.
    /// </summary>
    const long MaxWallpaperBytes = 40L * 1024 * 1024; // 40 MB — bigger than 4K JPEG, small enough to fit a 1 Mbps link in ~5 minutes

    /// <summary>
    /// Hosted manifest mapping flag codes to file names, with case-insensitive keys. It is null
    /// until the first successful fetch and is kept after later failed fetches.
    /// </summary>
    private static Dictionary<string, string>? _hostedManifest;

    /// <summary>
    /// UTC time of the last successful manifest fetch. MinValue makes the six-hour freshness test
    /// fail until one succeeds.
    /// </summary>
    private static DateTime _hostedManifestFetchedUtc = DateTime.MinValue;

    /// <summary>
    /// Builds the single client shared by every request in this class. It bypasses any system
    /// proxy, follows redirects, and allows 50 seconds per request.
    /// </summary>
    static HttpClient CreateHttp()
    {
        var http = new HttpClient(new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
            AllowAutoRedirect = true,
        })
        {
            Timeout = TimeSpan.FromSeconds(50),
        };
        // Commons API etiquette asks clients to identify themselves, so every request carries this
        // User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelreLinDesktop/1.0 (flag-wallpaper; https://code.example/pelrelin)");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json,image/*,*/*");
        return http;
    }

    /// <summary>
    /// One static instance reuses connections across manifest, HEAD, search and download calls.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Per-user cache folder for downloads, applied copies and the current-flag file. Every read
    /// creates it if missing, so callers never have to check that it exists.
    /// </summary>
    private static string CacheDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelreLin", "wallpapers");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Progress snapshot the flag-wallpaper UI subscribes to.
    /// Percent is 0–100 or null when unknown; Message is a one-line human-readable label.</summary>
    public readonly record struct ProgressInfo(string Message, double? Percent);

    /// <summary>
    /// Persists the code after a wallpaper has been set. A blank or whitespace code removes the
    /// record instead of writing an empty file.
    /// </summary>
    public static void RememberAppliedFlag(string flagCode)
    {
        try
        {
            var code = Normalize(flagCode);
            if (code.Length == 0)
            {
                ClearAppliedFlag();
                return;
            }
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(CurrentFlagPath, code);
        }
        catch
        {
            // Closing the menu must never fail because this tiny state file is locked.
        }
    }

    /// <summary>
    /// Removes the current-flag record. Any IO failure is swallowed, like in RememberAppliedFlag.
    /// </summary>
    public static void ClearAppliedFlag()
    {
        try
        {
            if (File.Exists(CurrentFlagPath))
                File.Delete(CurrentFlagPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cheap offline check that a scene can at least be attempted: a bundled asset, a featured
    /// link, or a search query exists for the code. It does not check the network or the cache.
    /// </summary>
    public static bool HasScene(string flagCode)
    {
        var code = Normalize(flagCode);
        if (code.Length == 0) return false;
        return FindBundled(code) is not null
            || RemoteScenes.ContainsKey(code)
            || FlagWallpaperNames.HasQuery(code);
    }

    /// <param name="progress">Optional sink for stage updates; null is fine for callers that don't render a UI.</param>
    /// <param name="forceRefresh">If true, evicts the cached file for this flag and downloads a NEW wallpaper. Used by the "下一张图" menu item so the user can rotate through alternatives for the same country.</param>
    public static async Task<(bool ok, string message)> ApplyAsync(string flagCode, CancellationToken ct = default, IProgress<ProgressInfo>? progress = null, bool forceRefresh = false)
    {
        // Local helper so each stage can report without null-checking progress.
        void Report(string message, double? percent = null) => progress?.Report(new ProgressInfo(message, percent));

        // Codes are trimmed and lowercased, so " CH " and "ch" share cache files and lookups.
        var code = Normalize(flagCode);
        if (code.Length == 0)
            return (false, "未指定国旗。");

        try
        {
            // Forcing a refresh deletes both the cached download and the applied copy for this
            // code, so the local lookups below cannot return the same image.
            if (forceRefresh)
                ClearCached(code);

            Report(forceRefresh ? "正在下载下一张壁纸…" : "正在查找壁纸…", 0);

            string? localPath = null;
            // With forceRefresh both bundled and cached files are skipped, so rotation always goes
            // to the network.
            if (!forceRefresh)
            {
                localPath = FindBundled(code);
                if (localPath is null)
                    localPath = FindFreshCache(code);
                // Bundled images are checked for brokenness too. A rejected bundled file is only
                // passed over; a rejected cached file is deleted.
                if (localPath is not null && IsBrokenWallpaper(localPath))
                {
                    // FindBundled is called again to tell which source localPath came from. Files
                    // in the app folder are never deleted, only ignored.
                    if (FindBundled(code) is null) TryDelete(localPath);
                    localPath = null;
                }
            }

            // 精选 Wikimedia 风景图
            if (localPath is null && !forceRefresh && RemoteScenes.TryGetValue(code, out var featuredUrl))
            {
                Report("正在下载精选壁纸…", 5);
                localPath = await TryDownloadFeaturedAsync(code, featuredUrl, ct, progress).ConfigureAwait(false);
                if (localPath is not null && IsBrokenWallpaper(localPath))
                {
                    TryDelete(localPath);
                    localPath = null;
                }
            }

            if (localPath is null)
            {
                // TryDownloadHostedAsync runs its own broken-image check and swallows errors, so
                // no check follows here.
                Report("正在从服务器下载壁纸…", 2);
                localPath = await TryDownloadHostedAsync(code, ct, progress).ConfigureAwait(false);
            }

            // Featured picks are authored Wikimedia landscapes. Try that first when
            // hosted assets are missing, before slow live search + heuristic ranking.
            if (localPath is null && forceRefresh && RemoteScenes.TryGetValue(code, out featuredUrl))
            {
                Report("正在下载精选壁纸…", 5);
                localPath = await TryDownloadFeaturedAsync(code, featuredUrl, ct, progress).ConfigureAwait(false);
                if (localPath is not null && IsBrokenWallpaper(localPath))
                {
                    TryDelete(localPath);
                    localPath = null;
                }
            }

            if (localPath is null)
            {
                // With no search query for the code there is nothing left to try, so the call
                // fails without touching the network.
                var primary = FlagWallpaperNames.GetSearchQuery(code);
                if (primary is null)
                    return (false, "暂无「" + CountryFlags.DisplayName(code) + "」风光壁纸。");

                Report("正在搜索风光图…", 8);
                // The strict pass (wider images, no SVG, no tall images) runs over every fallback
                // query before the relaxed pass is tried.
                var photoUrl = await SearchWithFallbacksAsync(code, primary, strict: true, ct).ConfigureAwait(false)
                    ?? await SearchWithFallbacksAsync(code, primary, strict: false, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(photoUrl))
                    return (false, "未找到「" + CountryFlags.DisplayName(code) + "」合适的风光图，请稍后重试。");

                Report("正在下载壁纸…", 12);
                // Unlike the featured path, download errors here are not caught locally. They go
                // to the general catch below and come back as a failure message.
                localPath = await DownloadToCacheAsync(code, photoUrl, ct, progress).ConfigureAwait(false);
                if (localPath is not null && IsBrokenWallpaper(localPath))
                {
                    TryDelete(localPath);
                    localPath = null;
                }
            }

            if (localPath is null)
                return (false, "「" + CountryFlags.DisplayName(code) + "」壁纸暂不可用，请检查网络后重试。");

            Report("正在应用到桌面…");
            // The copy to a fixed "applied-" file happens before the cancellation check, so
            // cancelling at this point leaves the copy on disk without setting it.
            var applyPath = await PrepareApplyPathAsync(code, localPath, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!DesktopWallpaper.TrySet(applyPath, out var setErr))
                return (false, setErr ?? "设置壁纸失败。");

            // The flag is recorded only after DesktopWallpaper.TrySet succeeds, so the stored code
            // matches the applied wallpaper.
            RememberAppliedFlag(code);
            return (true, "已将桌面壁纸换成" + CountryFlags.DisplayName(code) + "风光。");
        }
        catch (OperationCanceledException)
        {
            return (false, "已取消。");
        }
        catch (Exception ex)
        {
            return (false, "设置壁纸失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first non-empty URL found while walking the queries in order. Later queries are
    /// not sent once one succeeds, and null means every query failed or returned no usable result.
    /// </summary>
    private static async Task<string?> SearchWithFallbacksAsync(string code, string primary, bool strict, CancellationToken ct)
    {
        foreach (var query in BuildSearchQueries(code, primary))
        {
            var url = await SearchCommonsImageUrlAsync(query, strict, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(url)) return url;
        }
        return null;
    }

    /// <summary>
    /// Builds an ordered, de-duplicated list of Commons search phrases, most specific first. The
    /// regex cuts from the first landscape-type word to the end. For example, "Norway fjord
    /// landscape" becomes "Norway", which then yields "Norway landscape", "Norway nature" and so
    /// on. If cutting leaves fewer than two characters, the full primary query is used instead.
    /// </summary>
    private static IEnumerable<string> BuildSearchQueries(string code, string primary)
    {
        var list = new List<string>();
        var display = System.Text.RegularExpressions.Regex.Replace(primary,
            @"\s+(landscape|nature|scenery|photograph|skyline|desert|island|mountains?|coastline|rainforest|safari|savanna|steppe|fjord|waterfall|outback|alps|himalaya|andes|patagonia).*$",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        if (display.Length < 2) display = primary;

        // Explicit landscape hints beat broad terms like "Pakistan culture" which return flags/maps.
        Add(primary);
        // Two codes get extra hand-picked scenic phrases, inserted right after the primary query
        // so they are tried before the generic suffixes.
        if (code == "pk")
        {
            Add("Hunza Valley Pakistan landscape");
            Add("Gilgit Baltistan mountains Pakistan");
            Add("Fairy Meadows Pakistan");
        }
        else if (code == "ps")
        {
            Add("Jerusalem Old City walls landscape");
            Add("Palestine countryside landscape");
        }

        Add(display + " landscape");
        Add(display + " nature");
        Add(display + " coastline");
        Add(display + " island");
        Add(display + " mountain");
        Add(display + " filetype:bitmap");
        Add(display);

        // Local display names add two final queries, but only when the name differs from the code
        // itself and has at least two characters.
        var zh = CountryFlags.DisplayName(code);
        if (!string.IsNullOrWhiteSpace(zh) && !zh.Equals(code, StringComparison.OrdinalIgnoreCase) && zh.Length >= 2)
        {
            Add(zh + " 风光");
            Add(zh);
        }

        return list;

        // Comparison ignores case, so "X Landscape" and "x landscape" count as one entry, and the
        // first spelling added wins.
        void Add(string? q)
        {
            q = q?.Trim();
            if (string.IsNullOrWhiteSpace(q)) return;
            if (list.Exists(x => x.Equals(q, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(q);
        }
    }

    // ── Flag code + hosted CDN ────────────────────────────────────────────

    private static string Normalize(string? code)
    {
        // Null, empty and whitespace all map to "". Every public entry point treats "" as "no
        // flag".
        if (string.IsNullOrWhiteSpace(code)) return "";
        return code.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The environment variable is read on each access, so changing it affects later requests
    /// without a restart. A trailing slash is removed so that "/" + name does not double up.
    /// </summary>
    private static string HostedBase
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("PELRELIN_WALLPAPER_BASE");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');
            return DefaultHostedBase;
        }
    }

    /// <summary>Resolves the hosted file name for this flag, then downloads it from the hosted base.</summary>
    private static async Task<string?> TryDownloadHostedAsync(string code, CancellationToken ct, IProgress<ProgressInfo>? progress = null)
    {
        // A null name means neither the manifest entry nor any default extension answered the HEAD
        // check, so no GET is attempted.
        var fileName = await ResolveHostedFileNameAsync(code, ct).ConfigureAwait(false);
        if (fileName is null)
            return null;

        // Any download or validation failure becomes null here, so ApplyAsync moves on to the next
        // source instead of failing.
        var url = HostedBase + "/" + fileName;
        try
        {
            var path = await DownloadToCacheAsync(code, url, ct, progress).ConfigureAwait(false);
            if (path is not null && IsBrokenWallpaper(path))
            {
                TryDelete(path);
                return null;
            }
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A failed featured download counts as no file, as a hosted one does, so ApplyAsync goes on to
    /// the other sources; only cancellation propagates.
    /// </summary>
    static async Task<string?> TryDownloadFeaturedAsync(string code, string url, CancellationToken ct, IProgress<ProgressInfo>? progress)
    {
        // Cancellation by the caller still propagates because the filter excludes it. Other
        // errors, including a timeout while ct is not cancelled, give null.
        try
        {
            return await DownloadToCacheAsync(code, url, ct, progress).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Manifest entry first, then common extensions; returns the first candidate the hosted base answers with a plausible size.</summary>
    static async Task<string?> ResolveHostedFileNameAsync(string code, CancellationToken ct)
    {
        // Capacity five covers one manifest entry plus the four default extensions.
        var list = new List<string>(5);
        var manifest = await GetHostedManifestAsync(ct).ConfigureAwait(false);
        if (manifest is not null && manifest.TryGetValue(code, out var fromManifest) && !string.IsNullOrWhiteSpace(fromManifest))
            list.Add(fromManifest.Trim());

        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp" })
        {
            var candidate = code + ext;
            // The duplicate check stops a manifest entry such as "ch.jpg" from being probed twice.
            if (!list.Exists(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase)))
                list.Add(candidate);
        }

        foreach (var candidate in list)
        {
            try
            {
                // HEAD avoids downloading the body just to learn whether the file exists and how
                // large it is.
                using var req = new HttpRequestMessage(HttpMethod.Head, HostedBase + "/" + candidate);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                var len = resp.Content.Headers.ContentLength ?? 0;
                // A missing Content-Length reads as 0 and is skipped, so the server must report a
                // size for a candidate to be chosen.
                if (len <= 0 || len > MaxWallpaperBytes) continue;
                return candidate;
            }
            catch
            {
                // try next extension
            }
        }
        return null;
    }

    /// <summary>Loads <c>manifest.json</c> from the hosted base and caches it for 6 hours per process.</summary>
    private static async Task<Dictionary<string, string>?> GetHostedManifestAsync(CancellationToken ct)
    {
        // Within the six-hour window the cached map is returned with no network call. The map is
        // shared by every caller in the process.
        if (_hostedManifest is not null && DateTime.UtcNow - _hostedManifestFetchedUtc < TimeSpan.FromHours(6))
            return _hostedManifest;

        try
        {
            await using var stream = await Http.GetStreamAsync(HostedBase + "/manifest.json", ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Expects a flat JSON object of code → file name. Values whose GetString gives null or
            // whitespace are dropped. A value of any other non-string kind makes GetString throw,
            // which lands in the catch and keeps the previous map.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var val = prop.Value.GetString();
                if (!string.IsNullOrWhiteSpace(val)) map[prop.Name] = val;
            }

            _hostedManifest = map;
            _hostedManifestFetchedUtc = DateTime.UtcNow;
            return map;
        }
        catch
        {
            // 保留上一份可用缓存，别因为一次失败就丢图。
            return _hostedManifest;
        }
    }

    /// <summary>
    /// Deletes "{code}.*" downloads, "applied-{code}.*" copies and a bare "{code}" file. Per-file
    /// failures are swallowed by TryDelete and enumeration failures by the catch below.
    /// </summary>
    public static void ClearCached(string flagCode)
    {
        var code = Normalize(flagCode);
        if (code.Length == 0) return;
        var dir = CacheDir;
        if (!Directory.Exists(dir)) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(file);
                // Matching on the dot after the code keeps longer codes that share the same start,
                // such as "chx.jpg" for code "ch", from being deleted.
                if (name.StartsWith(code + ".", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("applied-" + code + ".", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(code, StringComparison.OrdinalIgnoreCase))
                    TryDelete(file);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static string CurrentFlagPath => Path.Combine(CacheDir, "current-flag.txt");

    public static string? GetAppliedFlagCode()
    {
        try
        {
            if (!File.Exists(CurrentFlagPath)) return null;
            // The stored text is normalized again, so a hand-edited file with different case or
            // padding still reads back as the canonical code.
            var code = Normalize(File.ReadAllText(CurrentFlagPath).Trim());
            return code.Length == 0 ? null : code;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never returns null despite its type. With no recorded flag it returns the fixed "not
    /// applied" label.
    /// </summary>
    public static string? GetAppliedFlagDisplayName()
    {
        var code = GetAppliedFlagCode();
        return code is null ? "未应用" : CountryFlags.DisplayName(code);
    }

    /// <summary>exe 同目录 Assets\wallpapers\{code}.jpg|png 优先（国旗风景）。</summary>
    private static string? FindBundled(string code)
    {
        // Extensions are checked in this order, so a .png beats a .jpg with the same code. Files
        // of 8,000 bytes or less are treated as absent.
        var dir = AppContext.BaseDirectory;
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" })
        {
            var path = Path.Combine(dir, "Assets", "wallpapers", code + ext);
            if (File.Exists(path) && new FileInfo(path).Length > 8_000) return path;
        }
        return null;
    }

    /// <summary>缓存 7 天内有效；旧缓存可能是曾经下载过的黑图。</summary>
    private static string? FindFreshCache(string code)
    {
        // The wildcard "{code}.*" does not match the "{code}-{guid}.part" temp names, so partial
        // downloads are never returned as cache hits.
        foreach (var path in Directory.EnumerateFiles(CacheDir, code + ".*"))
        {
            if (Path.GetFileName(path).StartsWith("applied-", StringComparison.OrdinalIgnoreCase)) continue;
            var fi = new FileInfo(path);
            if (fi.Length <= 8_000) continue;
            // Files last written seven or more days ago are skipped but not deleted. They stay
            // until ClearCached or an overwrite.
            if (fi.LastWriteTimeUtc <= DateTime.UtcNow.AddDays(-7)) continue;
            if (!IsBrokenWallpaper(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Lowercase substrings checked by IsBadTitle. A Commons title containing any of them, for
    /// example "File:Flag of ….jpg", is dropped before scoring.
    /// </summary>
    private static readonly string[] BadTitleHints =
    {
        "flag", "coat of arms", "emblem", "logo", "seal",
        "banner", "icon", "map of", "locator", "svg",
        "coa ", "armoiries", "bandera", "pavillon", "passport",
        "stamp", "coin", "medal", "qr code", "diagram", "chart",
        "blank", "placeholder", "solid color", "monochrome",
    };

    /// <summary>黑图 / 纯色 / 过小 / 元数据异常时拒绝，重新搜索。务必比「几乎黑」更严，否则云端坏图会被当成成功。</summary>
    private static bool IsBrokenWallpaper(string path)
    {
        // Any failure, including a file GDI+ cannot decode, counts as broken, so unreadable
        // downloads are rejected rather than applied.
        try
        {
            var len = new FileInfo(path).Length;
            // 1080p 在有损压缩下经常 <30KB，不能当坏图。
            if (len < 20_000 || len > MaxWallpaperBytes) return true;

            using var bmp = new Drawing.Bitmap(path);
            // Images smaller than 800×450 are rejected before any pixel is sampled.
            if (bmp.Width < 800 || bmp.Height < 450) return true;

            // 不再丢弃上半天空（那会误删黑云背景+风景主体图）。看画面主体是否足够亮、且不是纯单色。
            var top = bmp.Height * 2 / 5;
            var stepX = Math.Max(1, bmp.Width / 48);
            var stepY = Math.Max(1, (bmp.Height - top) / 24);
            long count = 0, bright = 0, strong = 0;
            long sampleCount = 0;
            var sampled = false;
            int firstR = 0, firstG = 0, firstB = 0;
            for (int y = top; y < bmp.Height; y += stepY)
            {
                for (int x = 0; x < bmp.Width; x += stepX)
                {
                    var c = bmp.GetPixel(x, y);
                    count++;
                    var max = Math.Max(c.R, Math.Max(c.G, c.B));
                    var min = Math.Min(c.R, Math.Min(c.G, c.B));
                    // Counts near-grey mid-tone pixels: channel spread under 18 and red between 70
                    // and 200. Black, white and coloured pixels are not counted.
                    if (max - min < 18 && c.R >= 70 && c.R <= 200) bright++;
                    // The first sample is the reference colour. Later samples within 22 on every
                    // channel count as the same colour, and the reference itself is never counted.
                    if (!sampled) { firstR = c.R; firstG = c.G; firstB = c.B; sampled = true; }
                    else if (Math.Abs(c.R - firstR) < 22 && Math.Abs(c.G - firstG) < 22 && Math.Abs(c.B - firstB) < 22) sampleCount++;
                }
            }
            // Fewer than 20 samples would make the percentages meaningless, so such an image is
            // rejected.
            if (count < 20) return true;
            // 灰色像素占比过高，或大部分像素与首个像素同色，视为坏图。
            var mostlyBright = bright * 100 / count >= 72;
            var noVariety = sampleCount * 100 / count >= 80;
            return mostlyBright || noVariety;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Metadata query only — pick largest landscape-looking image.</summary>
    private static async Task<string?> SearchCommonsImageUrlAsync(string query, bool strict, CancellationToken ct)
    {
        try
        {
            // Strict mode adds "-svg" to the search text. Both modes restrict results to bitmap
            // files.
            var searchTerms = strict ? $"{query} filetype:bitmap -svg" : $"{query} filetype:bitmap";
            // Asks Commons for up to 20 file-namespace pages with URL, MIME type, size and
            // dimensions. iiurlwidth makes the API also return a 1920-pixel-wide thumbnail URL.
            var api = "https://commons.wikimedia.org/w/api.php?action=query&format=json&origin=*" +
                      "&generator=search&gsrnamespace=6&gsrlimit=20" +
                      "&gsrsearch=" + Uri.EscapeDataString(searchTerms) +
                      "&prop=imageinfo|info&inprop=url" +
                      "&iiprop=url|mime|size|dimensions&iiurlwidth=1920";
            // Linked source: the 12-second limit applies to this query only, while caller
            // cancellation still flows through.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            using var resp = await Http.GetAsync(api, timeout.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token).ConfigureAwait(false);
            if (!doc.RootElement.TryGetProperty("query", out var q) ||
                !q.TryGetProperty("pages", out var pages)) return null;

            string? best = null;
            long bestScore = long.MinValue;
            // The relaxed pass accepts images down to 480 pixels wide, against 900 in strict mode.
            var minW = strict ? 900 : 480;
            foreach (var pageProp in pages.EnumerateObject())
            {
                var page = pageProp.Value;
                var title = page.TryGetProperty("title", out var tp) ? tp.GetString() ?? "" : "";

                if (IsBadTitle(title)) continue;
                if (!page.TryGetProperty("imageinfo", out var iis) || iis.GetArrayLength() == 0) continue;

                var ii = iis[0];
                var mime = ii.TryGetProperty("mime", out var mp) ? mp.GetString() ?? "" : "";
                if (!mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) continue;
                if (mime.Contains("svg", StringComparison.OrdinalIgnoreCase)) continue;
                if (mime.Contains("gif", StringComparison.OrdinalIgnoreCase)) continue;

                // Prefer resized thumb URL — original upload.wikimedia.org files are often huge
                // (e.g. 37MB+) and exceed our max download size before we can save.
                var url = ii.TryGetProperty("thumburl", out var up) ? up.GetString() : null;
                // Falls back to the original file URL only when no thumbnail URL was returned.
                if (url is null) url = ii.TryGetProperty("url", out var u) ? u.GetString() : null;
                if (string.IsNullOrWhiteSpace(url)) continue;

                var size = ReadInt64(ii, "size");
                var thumbUrl = ii.TryGetProperty("thumburl", out var tu) && tu.ValueKind == JsonValueKind.String
                    ? tu.GetString()
                    : null;
                // Over 25 MB the original is unusable, so a result without a thumbnail URL is
                // skipped. With one, the thumbnail is used.
                if (size > 25 * 1024 * 1024)
                {
                    if (string.IsNullOrWhiteSpace(thumbUrl)) continue;
                    url = thumbUrl!;
                }

                var width = ReadInt64(ii, "width");
                var height = ReadInt64(ii, "height");
                // When the original dimensions are missing, the thumbnail dimensions stand in. An
                // unknown width (0) passes the width filter.
                if (width <= 0) width = ReadInt64(ii, "thumbwidth");
                if (height <= 0) height = ReadInt64(ii, "thumbheight");
                if (width > 0 && width < minW) continue;

                // Despite its name, portraitish is true for wide images (width at least 0.9 ×
                // height). Squareish is true for images narrower than 0.85 × height, which strict
                // mode drops.
                var portraitish = width > 0 && height > 0 && width >= height * 0.9;
                var squareish = width > 0 && height > 0 && width < height * 0.85;
                if (strict && squareish) continue;

                // With unknown dimensions the file size in bytes serves as the score base instead
                // of the pixel area.
                var area = width > 0 && height > 0 ? width * height : size;

                // Downweight square flag graphics; prefer wide photos.
                var score = area;
                if (portraitish) score += area / 3;
                else if (squareish) score -= area / 4;

                var t = title.ToLowerInvariant();
                if (t.Contains("landscape") || t.Contains("view") || t.Contains("coast") ||
                    t.Contains("beach") || t.Contains("mountain") || t.Contains("sunset") ||
                    t.Contains("sunrise") || t.Contains("island") || t.Contains("bay") ||
                    t.Contains("dusk"))
                    score += area / 5;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = url;
                }
            }

            return best;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts integer JSON numbers, fractional numbers (truncated toward zero) and numeric
    /// strings. Anything else, or a missing property, gives 0, which callers treat as unknown.
    /// </summary>
    private static long ReadInt64(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var p)) return 0;
        try
        {
            return p.ValueKind switch
            {
                JsonValueKind.Number when p.TryGetInt64(out var v) => v,
                JsonValueKind.Number when p.TryGetDouble(out var d) => (long)d,
                JsonValueKind.String when long.TryParse(p.GetString(), out var s) => s,
                _ => 0,
            };
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsBadTitle(string title)
    {
        // A page without a title is treated as bad and skipped.
        if (string.IsNullOrWhiteSpace(title)) return true;
        var t = title.ToLowerInvariant();
        foreach (var hint in BadTitleHints)
            if (t.Contains(hint, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Streams the response to a unique ".part" file, then moves it over "{code}{ext}". A partial
    /// or failed download never replaces an existing cache file.
    /// </summary>
    private static async Task<string?> DownloadToCacheAsync(string code, string url, CancellationToken ct, IProgress<ProgressInfo>? progress = null)
    {
        // The extension comes from the URL path and defaults to ".jpg", so every source for one
        // code writes to the same few file names.
        var ext = GuessExt(url);
        var path = Path.Combine(CacheDir, code + ext);
        var tmp = Path.Combine(CacheDir, $"{code}-{Guid.NewGuid():N}.part");

        try
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var contentLen = resp.Content.Headers.ContentLength;
            await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                long total = 0;
                int lastReported = -1;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // The cap is checked on bytes actually read rather than the advertised length,
                    // so a missing or wrong Content-Length cannot bypass it.
                    if (total > MaxWallpaperBytes)
                        throw new IOException("壁纸文件过大，已中止下载。");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    if (progress is not null)
                    {
                        // With a known length, progress maps into 10–90%. For example, 500,000 of
                        // 1,000,000 bytes gives 50%, bucket 25. Without a length, the percent is
                        // null and the bucket advances every 256 KB.
                        double? percent = contentLen is > 0 ? (10.0 + Math.Clamp(total * 80.0 / contentLen.Value, 0.0, 80.0)) : null;
                        var bucket = percent is not null ? (int)(percent.Value / 2) : (int)(total / (256 * 1024));
                        // Reports only when the bucket changes: every 2 percentage points, or
                        // every 256 KB when the length is unknown.
                        if (bucket != lastReported)
                        {
                            lastReported = bucket;
                            var msg = contentLen is > 0 ? $"正在下载壁纸… {total / 1024}KB / {contentLen.Value / 1024}KB" : $"正在下载壁纸… {total / 1024}KB";
                            progress.Report(new ProgressInfo(msg, percent));
                        }
                    }
                }
                // The output stream is flushed and closed by the end of this block before the
                // move, so the file is complete and unlocked.
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            progress?.Report(new ProgressInfo("下载完成，正在保存…", 90));
            await ReplaceFileWithRetryAsync(tmp, path, ct).ConfigureAwait(false);
            return path;
        }
        catch
        {
            // Any failure, including cancellation, removes the temp file and rethrows the original
            // exception.
            TryDelete(tmp);
            throw;
        }
    }

    private static async Task ReplaceFileWithRetryAsync(string source, string dest, CancellationToken ct)
    {
        // Retries a locked destination up to eight times, waiting 40, 80 … 280 ms between tries
        // (1,120 ms in total). The eighth failure falls outside the catch filters and propagates,
        // as do other exception types.
        const int maxAttempts = 8;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                File.Move(source, dest, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                await Task.Delay(40 * (attempt + 1), ct).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (attempt < maxAttempts - 1)
            {
                await Task.Delay(40 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }

        // Final attempt may throw; caller cleans up temp file.
        File.Move(source, dest, overwrite: true);
    }

    /// <summary>
    /// Missing files are ignored and delete errors are swallowed, so it is safe to call from catch
    /// blocks.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort only; avoid masking the original error on the happy-path.
        }
    }

    /// <summary>复制到固定文件名，避免覆盖源 jpg 后系统 TranscodedWallpaper 缓存错乱。</summary>
    private static async Task<string> PrepareApplyPathAsync(string code, string source, CancellationToken ct)
    {
        // A source without an extension is copied as ".jpg". The copy is skipped when the source
        // is already the applied file itself.
        var ext = Path.GetExtension(source);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".jpg";
        var dest = Path.Combine(CacheDir, "applied-" + code + ext);
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            await Task.Run(() => File.Copy(source, dest, overwrite: true), ct).ConfigureAwait(false);
        return dest;
    }

    /// <summary>
    /// Only the five listed image extensions are kept, lowercased; for example, ".JPG" in a
    /// thumbnail URL becomes ".jpg". Anything else, or an unparsable URL, gives ".jpg".
    /// </summary>
    private static string GuessExt(string url)
    {
        try
        {
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            if (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".webp", StringComparison.OrdinalIgnoreCase))
                return ext.ToLowerInvariant();
        }
        catch
        {
            // ignore
        }
        return ".jpg";
    }

    /// <summary>定向风景图（Wikimedia Commons）。超大图宜放 Assets/wallpapers/{code}.jpg。</summary>
    private static readonly Dictionary<string, string> RemoteScenes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ch"] = "https://upload.wikimedia.org/wikipedia/commons/thumb/8/83/" +
                 "Matterhorn_Reflected_in_Riffelsee.JPG/1920px-Matterhorn_Reflected_in_Riffelsee.JPG",
        ["pk"] = "https://upload.wikimedia.org/wikipedia/commons/thumb/0/0d/" +
                 "Eagle%27s_Nest_Hunza_Gilgit-Baltistan.jpg/1920px-Eagle%27s_Nest_Hunza_Gilgit-Baltistan.jpg",
        ["ps"] = "https://upload.wikimedia.org/wikipedia/commons/thumb/4/43/" +
                 "Jerusalem%2C_The_Old_city%2C_City_walls_2.jpg/1920px-Jerusalem%2C_The_Old_city%2C_City_walls_2.jpg",
        ["au"] = "https://upload.wikimedia.org/wikipedia/commons/thumb/b/bc/Ayers_Rock_view.jpg/1920px-Ayers_Rock_view.jpg",
    };
}
