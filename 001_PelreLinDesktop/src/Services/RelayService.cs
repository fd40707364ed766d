/*
 * Keeps gateway profiles in relay.json, with ActiveId for the expanded profile and ConnectedId for
 * the one written into the Codex CLI's config.toml. It runs HTTP test and quota calls against the
 * active profile and writes the results into it. Every change ends in Save or SaveAndNotify, which
 * rewrites the whole state and raises Changed on the context captured in the constructor. Work
 * after the HTTP awaits can run off that context, but Changed is still posted back to it.
 * Connection status depends on both the stored ConnectedId and the provider config.toml currently
 * names, so another writer taking the file over clears IsConnected without any call here.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>
/// Relay gateway profiles (%AppData%\PelreLin\relay.json): test, quota, and connecting the Codex
/// CLI to the active one through config.toml.
/// </summary>
public sealed class RelayService
{
    /// <summary>
    /// Provider key written into config.toml and compared against ActiveProvider to tell whether
    /// this relay owns the file.
    /// </summary>
    public const string ProviderId = "pelrelin-relay";
    /// <summary>
    /// Shared client with a 20 s timeout; a timeout surfaces as an exception that TestAsync and
    /// RefreshQuotaAsync turn into a failure message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The whole persisted shape of relay.json.
    /// </summary>
    private sealed class State
    {
        public List<RelayProfile> Profiles { get; set; } = [];
        public string? ActiveId { get; set; }
        public string? ConnectedId { get; set; }
    }

    private readonly LoggingService _log;
    private readonly SynchronizationContext? _context;
    private readonly string _path;
    private readonly State _state;

    public RelayService(LoggingService log)
    {
        _log = log;
        // Changed is raised on this context, so the constructing thread decides where handlers
        // run.
        _context = SynchronizationContext.Current;
        _path = JsonFile.PathOf("relay.json");
        // Load returns a fresh State when the file is missing or unreadable.
        _state = JsonFile.Load<State>(_path, log);
        // Seeds one profile when none were loaded. A list emptied by deletions is only reseeded
        // the next time the service is constructed.
        if (_state.Profiles.Count == 0)
        {
            var seed = new RelayProfile { Name = "网关 1" };
            _state.Profiles.Add(seed);
            _state.ActiveId = seed.Id;
        }
    }

    public event Action? Changed;

    public IReadOnlyList<RelayProfile> Profiles => _state.Profiles;

    /// <summary>The expanded profile.</summary>
    public string? ActiveId => _state.ActiveId;

    /// <summary>The connected profile, while config.toml still points at this relay.</summary>
    public string? ConnectedId => IsConnected ? _state.ConnectedId : null;

    /// <summary>
    /// Both conditions must hold: a stored connection, and config.toml still naming this provider.
    /// </summary>
    public bool IsConnected => _state.ConnectedId != null && CodexConfigFile.ActiveProvider() == ProviderId;

    public bool IsPoolConnected() => CodexConfigFile.ActiveProvider() == CodexPoolService.ProviderId;

    public void AddProfile()
    {
        // The number comes from count + 1, so names can repeat after deletions. Example: with 网关 1
        // and 网关 3 left, the next profile is another 网关 3.
        var profile = new RelayProfile { Name = $"网关 {_state.Profiles.Count + 1}" };
        _state.Profiles.Add(profile);
        _state.ActiveId = profile.Id;
        SaveAndNotify();
    }

    public void DeleteProfile(string id)
    {
        var profile = _state.Profiles.FirstOrDefault(p => p.Id == id);
        if (profile == null)
            return;
        // Disconnects first so config.toml is not left pointing at a removed profile. Disconnect
        // saves and notifies by itself, so Changed fires twice in this case.
        if (_state.ConnectedId == id)
            Disconnect();
        _state.Profiles.Remove(profile);
        // Expansion moves to the first remaining profile, or null when none remain.
        if (_state.ActiveId == id)
            _state.ActiveId = _state.Profiles.FirstOrDefault()?.Id;
        SaveAndNotify();
    }

    public void ToggleActive(string id)
    {
        // Selecting the profile that is already expanded collapses it.
        _state.ActiveId = _state.ActiveId == id ? null : id;
        SaveAndNotify();
    }

    public void SetActive(string id)
    {
        _state.ActiveId = id;
        SaveAndNotify();
    }

    /// <summary>
    /// With notify false the edit is saved but Changed is not raised.
    /// </summary>
    public void UpdateActive(Action<RelayProfile> edit, bool notify = true)
    {
        var profile = Active();
        if (profile == null)
            return;
        edit(profile);
        if (notify) SaveAndNotify();
        else Save();
    }

    /// <summary>GET {BaseUrl}/models with the key: model count, latency and a message on the active profile.</summary>
    public async Task TestAsync()
    {
        var profile = Active();
        if (profile == null)
            return;
        // Stamped before validation, so the missing-URL case also shows when it ran.
        profile.LastTestAt = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(profile.BaseUrl))
        {
            profile.LastTestOk = false;
            profile.LastTestMessage = "请先填写 Base URL";
            SaveAndNotify();
            return;
        }

        var watch = Stopwatch.StartNew();
        try
        {
            // After ConfigureAwait(false) the rest may run on a pool thread; Notify posts Changed
            // back to the captured context.
            using var doc = await GetJsonAsync(profile, "models").ConfigureAwait(false);
            watch.Stop();
            // Counts the "data" array, or 0 if it is missing. Any successful JSON response counts
            // as a pass.
            var count = doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.GetArrayLength()
                : 0;
            profile.LastTestOk = true;
            profile.LastModelCount = count;
            // The stopwatch stops after the body has been read and parsed, so latency includes
            // both.
            profile.LastLatencyMs = watch.ElapsedMilliseconds;
            profile.LastTestMessage = $"测试通过，{count} 个模型";
        }
        catch (Exception ex)
        {
            profile.LastTestOk = false;
            profile.LastTestMessage = "测试失败：" + ex.Message;
            _log.Warn($"Relay test failed: {ex.Message}");
        }
        // Saved after success and failure alike.
        SaveAndNotify();
    }

    /// <summary>The gateway's billing routes: total from the subscription, used from the usage (cents).</summary>
    public async Task RefreshQuotaAsync()
    {
        var profile = Active();
        if (profile == null)
            return;
        try
        {
            if (string.IsNullOrWhiteSpace(profile.BaseUrl))
                throw new InvalidOperationException("请先填写 Base URL");
            // GetProperty throws on a missing field, which lands in the catch as a failure
            // message.
            using var sub = await GetJsonAsync(profile, "dashboard/billing/subscription").ConfigureAwait(false);
            var total = sub.RootElement.GetProperty("hard_limit_usd").GetDouble();
            var today = DateTime.UtcNow.Date;
            // Starts 99 days back and ends one day ahead, so today's usage is inside the range.
            using var usage = await GetJsonAsync(profile,
                $"dashboard/billing/usage?start_date={today.AddDays(-99):yyyy-MM-dd}&end_date={today.AddDays(1):yyyy-MM-dd}").ConfigureAwait(false);
            // total_usage is in cents. Example: 1234 becomes 12.34.
            var used = usage.RootElement.GetProperty("total_usage").GetDouble() / 100.0;
            // Example: total 50 and used 12.34 give available 37.66 and QuotaPercent 75.32.
            var available = Math.Max(0, total - used);
            profile.QuotaTotalText = Usd(total);
            profile.QuotaUsedText = Usd(used);
            profile.QuotaAvailableText = Usd(available);
            // A zero total gives 0% rather than dividing by zero.
            profile.QuotaPercent = total > 0 ? Math.Clamp(available / total * 100, 0, 100) : 0;
            profile.QuotaOk = true;
            profile.QuotaMessage = "额度已更新 " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            profile.QuotaOk = false;
            profile.QuotaMessage = "额度查询失败：" + ex.Message;
            _log.Warn($"Relay quota failed: {ex.Message}");
        }
        SaveAndNotify();
    }

    /// <summary>Points the Codex CLI at the active gateway; this takes config.toml from the pool.</summary>
    public void Connect()
    {
        var profile = Active();
        if (profile == null)
            return;
        if (string.IsNullOrWhiteSpace(profile.BaseUrl))
        {
            profile.LastTestMessage = "请先填写 Base URL";
            SaveAndNotify();
            return;
        }
        try
        {
            // Falls back to a fixed display name; the URL is trimmed and loses any trailing slash.
            CodexConfigFile.Write(ProviderId, string.IsNullOrWhiteSpace(profile.Name) ? "PelreLin Relay" : profile.Name,
                profile.BaseUrl.Trim().TrimEnd('/'), profile.ApiKey);
            // Set only after the write succeeds, so a failed write leaves the previous connection
            // unchanged.
            _state.ConnectedId = profile.Id;
            _log.Info($"Relay connected: {profile.BaseUrl}");
        }
        catch (Exception ex)
        {
            profile.LastTestMessage = "写入 config.toml 失败：" + ex.Message;
            _log.Warn("Relay connect failed: " + ex.Message);
        }
        SaveAndNotify();
    }

    public void Disconnect()
    {
        // A failed clear is only logged; ConnectedId is cleared anyway.
        try { CodexConfigFile.Clear(ProviderId); }
        catch (Exception ex) { _log.Warn("Relay disconnect failed: " + ex.Message); }
        _state.ConnectedId = null;
        SaveAndNotify();
    }

    /// <summary>
    /// Null when nothing is expanded or the id no longer matches a profile.
    /// </summary>
    private RelayProfile? Active() => _state.Profiles.FirstOrDefault(p => p.Id == _state.ActiveId);

    private static async Task<JsonDocument> GetJsonAsync(RelayProfile profile, string route)
    {
        // Joins base and route with exactly one slash. Example: a base ending in "/v1/" plus
        // "models" gives "/v1/models".
        using var request = new HttpRequestMessage(HttpMethod.Get, profile.BaseUrl.Trim().TrimEnd('/') + "/" + route);
        // An empty key sends no Authorization header.
        if (!string.IsNullOrEmpty(profile.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", profile.ApiKey);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // TrimEnd drops the trailing space when Detail finds nothing, leaving e.g. "HTTP 401".
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {Detail(body)}".TrimEnd());
        // The caller owns the returned document and disposes it.
        return JsonDocument.Parse(body);
    }

    /// <summary>The error text of an OpenAI-style or detail-style error body.</summary>
    private static string Detail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // An error object with a message yields the message; any other error value yields its
            // raw text.
            if (root.TryGetProperty("error", out var error))
                return error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m) ? m.GetString() ?? "" : error.ToString();
            // A non-string detail makes GetString throw, which the catch turns into "".
            if (root.TryGetProperty("detail", out var detail))
                return detail.GetString() ?? "";
        }
        catch { /* not JSON */ }
        return "";
    }

    private static string Usd(double value) => "$" + value.ToString("0.00", CultureInfo.InvariantCulture);

    private void Save() => JsonFile.Save(_path, _state, _log);

    private void SaveAndNotify()
    {
        Save();
        Notify.Raise(_context, Changed);
    }
}
