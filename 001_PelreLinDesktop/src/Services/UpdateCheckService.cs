/*
 * Checks a remote endpoint for a newer release and can download and start an installer for it.
 * CheckAsync resolves the endpoint through ManifestUrl and sends a GET request, authorized when an
 * account is attached. It turns error statuses into readable messages via ReadApiDetail, or
 * deserializes the manifest and compares its version with GetCurrentVersion using CompareSemVer.
 * The resulting UpdateCheckResult is then passed to DownloadAndLaunchAsync, which streams the
 * installer to a temp file under a one-at-a-time gate and launches it. Both HttpClients are static
 * and shared by every instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>
/// Outcome of CheckAsync. Failure paths set only CurrentVersion and Message. DownloadAndLaunchAsync
/// reads DownloadUrl, RemoteVersion and SilentArgs from it.
/// </summary>
public sealed class UpdateCheckResult
{
    public required string CurrentVersion { get; init; }
    public string? RemoteVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    public string Message { get; init; } = "";
    public string? DownloadUrl { get; init; }
    public string? Notes { get; init; }
    public string? SilentArgs { get; init; }
}

/// <summary>
/// “检查更新”：拉取更新检查端点（可带 Authorization: Bearer）并比较 SemVer。
/// 可显式下载并启动 PelreLin-Setup，由安装器完成升级。
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>
    /// 直连检查；绕过代理。
    /// </summary>
    private static HttpClient CreateDirectHttp(TimeSpan timeout)
    {
        // Proxy is disabled on the handler, so requests go direct whatever the system proxy
        // settings are.
        return new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null })
        {
            Timeout = timeout,
        };
    }
    /// <summary>
    /// The manifest request gets a short timeout; the installer download on the next line gets a
    /// long one, because large files take far longer to transfer.
    /// </summary>
    private static readonly HttpClient Http = CreateDirectHttp(TimeSpan.FromSeconds(30));
    private static readonly HttpClient DownloadHttp = CreateDirectHttp(TimeSpan.FromMinutes(30));
    /// <summary>
    /// Count starts at 1 with a maximum of 1, so one download runs per instance at a time;
    /// IsDownloading reads this count.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    private readonly LoggingService _log;
    /// <summary>更新服务地址。默认 <see cref="DefaultManifestUrl"/>；环境变量 <see cref="DefaultUpdateUrlEnv"/> 可覆盖。</summary>
    public const string DefaultUpdateUrlEnv = "PELRELIN_UPDATE_URL";

    /// <summary>默认清单端点（登录账号后 Bearer 鉴权）。</summary>
    public const string DefaultManifestUrl = "https://203.0.113.10/pelrelin/admin/api/update/check";

    private readonly string _manifestUrl;
    private AccountService? _account;

    /// <summary>
    /// Precedence is explicit argument, then environment variable, then the default.
    /// Whitespace-only values fall through to the next source, and the chosen value is trimmed.
    /// </summary>
    public UpdateCheckService(LoggingService log, string? manifestUrl = null)
    {
        _log = log;
        var env = Environment.GetEnvironmentVariable(DefaultUpdateUrlEnv);
        _manifestUrl = string.IsNullOrWhiteSpace(manifestUrl)
            ? (string.IsNullOrWhiteSpace(env) ? DefaultManifestUrl : env.Trim())
            : manifestUrl.Trim();
    }

    /// <summary>实际生效的清单端点（供“检查更新”展示）。</summary>
    public string ManifestUrl => _account != null && LooksLikeLegacyPublicManifest(_manifestUrl)
        ? _account.UpdateCheckUrl
        : _manifestUrl;

    /// <summary>
    /// Once attached, requests carry the account's authorization, and a configured URL ending in
    /// version.json is replaced by the account's update check URL.
    /// </summary>
    public void AttachAccount(AccountService account) => _account = account;

    /// <summary>优先使用 InformationalVersion（去掉 + 之后的部分），否则取程序集三位版本号。</summary>
    public static string GetCurrentVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Build metadata after '+' is dropped, e.g. "1.4.2+abc123" gives "1.4.2". A '+' at
            // index 0 is not > 0, so the whole string is returned.
            var plus = info.IndexOf('+');
            if (plus > 0)
                return info[..plus];
            return info;
        }

        // ToString(3) yields major.minor.build. The literal applies only when the assembly has no
        // version.
        return asm.GetName().Version?.ToString(3) ?? "0.1.0";
    }

    /// <summary>读取程序目录下的 <c>version.json</c>（版本、说明与发布时间）。</summary>
    public static LocalReleaseInfo LoadLocalReleaseInfo()
    {
        var current = GetCurrentVersion();
        var path = Path.Combine(AppContext.BaseDirectory, "version.json");
        // A missing file, a null manifest and any read or parse exception all fall back to the
        // assembly version with empty notes and no release time.
        if (!File.Exists(path))
            return new LocalReleaseInfo(current, "", null);

        try
        {
            var json = File.ReadAllText(path);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            if (manifest == null)
                return new LocalReleaseInfo(current, "", null);

            DateTime? releasedAt = null;
            // Parsing uses DateTime.TryParse with current culture rules; an unparseable value
            // leaves the release time null rather than failing.
            if (!string.IsNullOrWhiteSpace(manifest.ReleasedAt) &&
                DateTime.TryParse(manifest.ReleasedAt, out var parsed))
                releasedAt = parsed;

            var version = string.IsNullOrWhiteSpace(manifest.Version) ? current : manifest.Version.Trim();
            return new LocalReleaseInfo(version, manifest.Notes?.Trim() ?? "", releasedAt);
        }
        catch
        {
            return new LocalReleaseInfo(current, "", null);
        }
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var current = GetCurrentVersion();
        // Read once, so the logged URL and the requested URL are the same even if an account is
        // attached meanwhile.
        var url = ManifestUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return new UpdateCheckResult
            {
                CurrentVersion = current,
                Message = "未配置更新源。",
            };
        }

        // Every exception is caught below, including cancellation, so callers always get a result
        // with a message rather than a throw.
        try
        {
            _log.Info($"Update check: {url}");
            using var req = _account != null
                ? _account.CreateAuthorizedRequest(HttpMethod.Get, url)
                : new HttpRequestMessage(HttpMethod.Get, url);
            string body;
            using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
            {
                // The body is read before checking the status so error responses can supply a
                // detail message.
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var detail = ReadApiDetail(body);
                    var code = (int)resp.StatusCode;
                    // A 401 whose detail asks to log in while the account says it is logged in
                    // means the session expired, so the message is replaced.
                    if (code == 401 &&
                        _account?.IsLoggedIn == true &&
                        string.Equals(detail, "请先登录 PelreLin 账号", StringComparison.Ordinal))
                    {
                        detail = "登录已失效，请重新登录后再检查更新。";
                    }
                    else if (code == 401 && _account?.IsLoggedIn != true)
                    {
                        // ??= keeps any detail the server sent and only fills in a default when
                        // there was none.
                        detail ??= "请先登录 PelreLin 账号后再检查更新。";
                    }
                    else if (code == 403)
                    {
                        detail ??= "未获升级权限，请联系管理员开通白名单。";
                    }

                    return new UpdateCheckResult
                    {
                        CurrentVersion = current,
                        Message = detail ?? $"检查更新失败（{code}）。",
                    };
                }
            }

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            // A manifest without a version is treated as invalid, not as "no update".
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return new UpdateCheckResult
                {
                    CurrentVersion = current,
                    Message = "更新清单无效。",
                };
            }

            // Only a strictly newer remote version counts. Example: "1.10.0" against "1.9.3"
            // compares 10 with 9 and returns 1, so an update is available; equal versions give 0.
            var avail = CompareSemVer(manifest.Version, current) > 0;
            return new UpdateCheckResult
            {
                CurrentVersion = current,
                RemoteVersion = manifest.Version,
                UpdateAvailable = avail,
                DownloadUrl = string.IsNullOrWhiteSpace(manifest.DownloadUrl)
                    ? null
                    : manifest.DownloadUrl,
                Notes = manifest.Notes,
                SilentArgs = string.IsNullOrWhiteSpace(manifest.SilentArgs) ? null : manifest.SilentArgs,
                Message = avail
                    ? $"发现新版本 {manifest.Version}（当前 {current}）。"
                    : $"已是最新版本（{current}）。",
            };
        }
        catch (Exception ex)
        {
            _log.Warn("Update check failed: " + ex.Message);
            return new UpdateCheckResult
            {
                CurrentVersion = current,
                Message = "检查更新失败：" + ex.Message,
            };
        }
    }

    public bool IsDownloading => _downloadGate.CurrentCount == 0;

    /// <summary>
    /// 下载并启动安装程序。
    /// </summary>
    public async Task<(bool Ok, string? Message)> DownloadAndLaunchAsync(
        UpdateCheckResult result,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(result.DownloadUrl))
            return (false, "更新清单未提供下载地址。");

        // A zero timeout returns at once, so a second concurrent call gets a "please wait" message
        // instead of queueing. The gate is acquired before the try, so finally never releases a
        // gate this call did not take.
        if (!await _downloadGate.WaitAsync(0, ct).ConfigureAwait(false))
            return (false, "正在下载更新，请稍候…");

        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "PelreLinUpdate");
            Directory.CreateDirectory(dir);

            // Example: a URL ending in "PelreLin-Setup-2.0.0.exe" gives "PelreLin-Setup-2.0.0-<32
            // hex digits>.exe". A non-.exe name falls back to a name built from RemoteVersion. The
            // GUID keeps each download from colliding with an earlier file.
            var rawName = Path.GetFileName(new Uri(result.DownloadUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(rawName) || !rawName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                rawName = "PelreLin-Setup-" + (result.RemoteVersion ?? "update") + ".exe";

            var safeBase = Path.GetFileNameWithoutExtension(rawName);
            var path = Path.Combine(dir, $"{safeBase}-{Guid.NewGuid():N}.exe");
            _log.Info("Downloading update: " + result.DownloadUrl + " -> " + path);

            // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead
            // of being buffered whole, which is what makes progress reporting possible.
            using (var resp = await DownloadHttp
                .GetAsync(result.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length the total is -1, and progress is reported only once at
                // the end.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var output = new FileStream(
                    path,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    options: FileOptions.Asynchronous | FileOptions.SequentialScan);

                var buffer = new byte[81920];
                long readTotal = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    readTotal += n;
                    // Example: 40960 of 81920 bytes reports 50.
                    if (total > 0)
                        progress?.Report(100.0 * readTotal / total);
                }

                await output.FlushAsync(ct).ConfigureAwait(false);
            }

            // Reached after the using block has disposed both streams, so the file is closed
            // before the size check and launch.
            progress?.Report(100);

            // Files under 1024 bytes are rejected as incomplete.
            if (!File.Exists(path) || new FileInfo(path).Length < 1024)
                return (false, "安装包下载不完整，请重试。");

            var args = result.SilentArgs?.Trim() ?? "";
            var psi = new ProcessStartInfo
            {
                FileName = path,
                Arguments = args,
                WorkingDirectory = dir,
                UseShellExecute = true,
            };
            // UseShellExecute lets the shell start the installer. The method does not wait for it
            // to exit and leaves the file in the temp folder.
            Process.Start(psi);
            _log.Info("Launched updater: " + path + " " + args);
            return (true, "已启动安装程序，请按向导完成升级。");
        }
        catch (Exception ex)
        {
            // A non-empty inner exception message is appended in parentheses, since the outer
            // message of HTTP errors is often generic.
            var detail = ex.Message + (ex.InnerException is { Message.Length: > 0 } ie ? "（" + ie.Message + "）" : "");
            _log.Warn("Update download failed: " + detail);
            return (false, "下载或启动安装包失败：" + detail);
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    /// <summary>
    /// 比较两个 SemVer 的数字部分（忽略 '-' 之后的预发布后缀）。
    /// </summary>
    public static int CompareSemVer(string a, string b)
    {
        // Drops everything after the first '-', splits on '.', and maps non-numeric parts to 0.
        // "2.1.0-beta" gives [2,1,0]; "v2.1" gives [0,1].
        int[] Parts(string v)
        {
            var core = v.Split('-', 2)[0];
            return core.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        }

        var va = Parts(a);
        var vb = Parts(b);
        // The shorter version is padded with zeros, so "1.2" equals "1.2.0".
        var len = Math.Max(va.Length, vb.Length);
        for (var i = 0; i < len; i++)
        {
            var xa = i < va.Length ? va[i] : 0;
            var xb = i < vb.Length ? vb[i] : 0;
            if (xa != xb)
                return xa.CompareTo(xb);
        }

        return 0;
    }

    /// <summary>
    /// True for any URL ending in version.json, with or without a preceding slash.
    /// </summary>
    private static bool LooksLikeLegacyPublicManifest(string url) =>
        url.EndsWith("/version.json", StringComparison.OrdinalIgnoreCase) ||
        url.EndsWith("version.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A string detail is returned as is; for an array, the first element's "msg" or its raw JSON
    /// is used; other kinds give raw JSON text. A missing key or unparseable body gives null, and
    /// an empty body parses as "{}" and also gives null.
    /// </summary>
    private static string? ReadApiDetail(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
                return null;

            return detail.ValueKind switch
            {
                JsonValueKind.Array when detail.GetArrayLength() > 0 =>
                    detail[0].TryGetProperty("msg", out var msg) ? msg.GetString() : detail[0].ToString(),
                JsonValueKind.String => detail.GetString(),
                _ => detail.ToString(),
            };
        }
        catch
        {
            return null;
        }
    }
}
