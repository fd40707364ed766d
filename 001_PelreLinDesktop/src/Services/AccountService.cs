/*
 * Manages the user's PelreLin account: it registers or logs in against a remote HTTP API, keeps
 * the returned session in memory and in a JSON file under the user's application data folder, and
 * adds the bearer token to other requests such as update checks. The constructor restores any
 * saved session. A successful AuthAsync call replaces the session, writes it to disk and raises
 * Changed. Logout clears both the session and the file. ApiBaseUrl is read fresh on every use, so
 * a new environment value takes effect without a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelreLin.Desktop.Services;

/// <summary>PelreLin 账户：登录、会话与自动更新凭据。</summary>
public sealed class AccountService
{
    public const string DefaultApiBase = "https://203.0.113.10/pelrelin/admin";
    public const string ApiBaseEnv = "PELRELIN_ACCOUNT_API";

    /// <summary>
    /// A single static client is shared by every instance. When its 30-second timeout expires, the
    /// call throws, and AuthAsync turns that into a failed result.
    /// </summary>
    private static readonly HttpClient Http = CreateDirectHttp(TimeSpan.FromSeconds(30));

    /// <summary>直连，不使用系统代理。</summary>
    private static HttpClient CreateDirectHttp(TimeSpan timeout)
    {
        var http = new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null });
        http.Timeout = timeout;
        return http;
    }
    /// <summary>
    /// Used only for the session file. The request payload in AuthAsync is serialized with default
    /// options, so its keys go out exactly as written in the dictionary.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly LoggingService _log;
    private readonly string _storePath;
    /// <summary>
    /// A session is kept only when its token is non-blank. Load rejects blank ones and AuthAsync
    /// refuses to build one without a token.
    /// </summary>
    private AccountSession? _session;

    public AccountService(LoggingService log)
    {
        _log = log;
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelreLin");
        Directory.CreateDirectory(dir);
        _storePath = System.IO.Path.Combine(dir, "account.json");
        _session = Load();
    }

    public event Action? Changed;

    /// <summary>
    /// All the identity properties below return null unless a non-blank token is held, even if the
    /// session has other fields set.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(_session?.AccessToken);
    public string? Email => IsLoggedIn ? _session!.Email : null;
    public string? DisplayName => IsLoggedIn ? _session!.DisplayName : null;
    public string? AccessToken => IsLoggedIn ? _session!.AccessToken : null;

    /// <summary>账户 API 根地址：环境变量优先，其次为会话保存的地址，最后为默认地址。</summary>
    public string ApiBaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(ApiBaseEnv);
            if (!string.IsNullOrWhiteSpace(env))
            {
                // Trailing slashes are removed so that appending a path starting with "/" never
                // produces a double slash.
                return env.Trim().TrimEnd('/');
            }

            if (!string.IsNullOrWhiteSpace(_session?.ApiBaseUrl))
            {
                return _session!.ApiBaseUrl.Trim().TrimEnd('/');
            }

            return DefaultApiBase;
        }
    }

    public string UpdateCheckUrl => ApiBaseUrl + "/api/update/check";

    public async Task<(bool Ok, string Message)> RegisterAsync(string email, string password, string? displayName = null, CancellationToken ct = default)
    {
        return await AuthAsync("register", email, password, displayName, ct).ConfigureAwait(false);
    }

    public async Task<(bool Ok, string Message)> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        return await AuthAsync("login", email, password, null, ct).ConfigureAwait(false);
    }

    public void Logout()
    {
        _session = null;
        try
        {
            if (File.Exists(_storePath))
            {
                File.Delete(_storePath);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Account logout file delete: " + ex.Message);
        }

        RaiseChanged();
    }

    /// <summary>
    /// The input checks run before any network call: the email must contain '@' and the password
    /// must be at least 6 characters. Every failure after that, including timeout, cancellation or
    /// a non-JSON body, is logged and returned as (false, message) rather than thrown.
    /// </summary>
    private async Task<(bool Ok, string Message)> AuthAsync(string action, string email, string password, string? displayName, CancellationToken ct)
    {
        email = email.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            return (false, "请输入有效邮箱");
        }

        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
        {
            return (false, "密码至少 6 位");
        }

        try
        {
            var url = ApiBaseUrl + "/api/auth/" + action;
            var payload = new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = password,
            };
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                payload["displayName"] = displayName!.Trim();
            }

            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body is parsed as "{}" so the property lookups below simply find nothing
            // instead of failing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;

            if (!resp.IsSuccessStatusCode)
            {
                // The status code is only a fallback. For example, a 401 with no "detail" field
                // yields the generic message containing 401.
                return (false, ReadDetail(root) ?? $"请求失败（{(int)resp.StatusCode}）");
            }

            var token = root.TryGetProperty("accessToken", out var tokenEl) ? tokenEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "服务器未返回登录令牌");
            }

            var userEmail = email;
            var userDisplay = displayName?.Trim() ?? "";
            var userId = 0;
            if (root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
            {
                // A server email replaces the typed one only when it is non-empty, whereas any
                // string displayName replaces it, including an empty one.
                if (user.TryGetProperty("email", out var e) && e.GetString() is { Length: > 0 } ue)
                {
                    userEmail = ue;
                }
                if (user.TryGetProperty("displayName", out var d) && d.GetString() is { } ud)
                {
                    userDisplay = ud;
                }
                if (user.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var id))
                {
                    userId = id;
                }
            }

            _session = new AccountSession
            {
                AccessToken = token!,
                Email = userEmail,
                DisplayName = string.IsNullOrWhiteSpace(userDisplay) ? userEmail.Split('@')[0] : userDisplay,
                UserId = userId,
                ApiBaseUrl = ApiBaseUrl,
            };
            // The session is saved before listeners are notified, so handlers that reload from
            // disk see the new state. Save failures are only logged, so the login still succeeds
            // in memory.
            Save(_session);
            RaiseChanged();

            var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
            return (true, message ?? (action == "register" ? "注册成功" : "登录成功"));
        }
        catch (Exception ex)
        {
            _log.Warn($"Account {action} failed: {ex.Message}");
            return (false, ex.Message);
        }
    }

    private void RaiseChanged()
    {
        var handler = Changed;
        if (handler is null)
        {
            return;
        }

        // When called off the UI thread, the handler is queued on the WPF dispatcher and this
        // method returns without waiting. In that case the try/catch below does not wrap it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(handler);
            return;
        }

        try
        {
            handler();
        }
        catch (Exception ex)
        {
            _log.Warn("Account Changed handler: " + ex.Message);
        }
    }

    /// <summary>构造带登录令牌的请求（更新检查等）。</summary>
    public HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        // If no one is logged in, the request is sent without an Authorization header instead of
        // failing.
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        return req;
    }

    private AccountSession? Load()
    {
        try
        {
            if (!File.Exists(_storePath))
            {
                return null;
            }

            var json = File.ReadAllText(_storePath);
            var session = JsonSerializer.Deserialize<AccountSession>(json, JsonOpts);
            // A file that deserializes to null or has a blank token counts as no session, just
            // like a missing or corrupt file.
            return session is not null && !string.IsNullOrWhiteSpace(session.AccessToken) ? session : null;
        }
        catch (Exception ex)
        {
            _log.Warn("Account load failed: " + ex.Message);
            return null;
        }
    }

    private void Save(AccountSession session)
    {
        try
        {
            File.WriteAllText(_storePath, JsonSerializer.Serialize(session, JsonOpts));
        }
        catch (Exception ex)
        {
            _log.Warn("Account save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles the error shapes in "detail": a plain string; a non-empty array, whose first item's
    /// "msg" or raw JSON is used; or any other value, given as raw JSON text.
    /// </summary>
    private static string? ReadDetail(JsonElement root)
    {
        if (!root.TryGetProperty("detail", out var detail))
        {
            return null;
        }

        if (detail.ValueKind == JsonValueKind.String)
        {
            return detail.GetString();
        }

        if (detail.ValueKind == JsonValueKind.Array && detail.GetArrayLength() > 0)
        {
            var first = detail[0];
            return first.TryGetProperty("msg", out var msg) ? msg.GetString() : first.ToString();
        }

        return detail.ToString();
    }
}
