using System.Diagnostics;

namespace PelreLin.Desktop.Services;

/// <summary>
/// The Codex account pool (%AppData%\PelreLin\codex-pool.json). Connecting points the Codex CLI at
/// the pool's local proxy address; the proxy itself is not part of this program.
/// </summary>
public sealed class CodexPoolService
{
    public const string ProviderId = "pelrelin-pool";

    private readonly LoggingService _log;
    private readonly SynchronizationContext? _context;
    private readonly string _path;
    private readonly CodexPoolSettings _settings;

    public CodexPoolService(LoggingService log)
    {
        _log = log;
        _context = SynchronizationContext.Current;
        _path = JsonFile.PathOf("codex-pool.json");
        _settings = JsonFile.Load<CodexPoolSettings>(_path, log);
    }

    public event Action? Changed;

    /// <summary>The live settings; Connected follows config.toml, which the relay may have taken over.</summary>
    public CodexPoolSettings Settings
    {
        get
        {
            var holds = CodexConfigFile.ActiveProvider() == ProviderId;
            if (_settings.Connected != holds)
            {
                _settings.Connected = holds;
                _settings.StatusText = holds ? "已连接" : "未连接";
            }
            return _settings;
        }
    }

    public void Upsert(CodexAccount account)
    {
        var index = _settings.Accounts.FindIndex(a => a.Id == account.Id);
        if (index >= 0) _settings.Accounts[index] = account;
        else _settings.Accounts.Add(account);
        SaveAndNotify();
    }

    public void Remove(string id)
    {
        if (_settings.Accounts.RemoveAll(a => a.Id == id) == 0)
            return;
        if (_settings.ActiveAccountId == id)
            _settings.ActiveAccountId = _settings.Accounts.FirstOrDefault()?.Id;
        SaveAndNotify();
    }

    public (bool Ok, string Detail) Connect(RelayService? relay)
    {
        if (_settings.Accounts.Count == 0)
            return (false, "号池中还没有账号，请先添加账号");
        if (relay?.IsConnected == true)
            relay.Disconnect();
        var url = $"http://127.0.0.1:{_settings.ProxyPort}/v1";
        try
        {
            CodexConfigFile.Write(ProviderId, "PelreLin Codex Pool", url, null);
        }
        catch (Exception ex)
        {
            _log.Warn("Codex pool connect failed: " + ex.Message);
            return (false, "写入 config.toml 失败：" + ex.Message);
        }
        _settings.Connected = true;
        _settings.StatusText = "已连接";
        _log.Info("Codex pool connected: " + url);
        SaveAndNotify();
        return (true, $"已连接，Codex 指向 {url}");
    }

    public (bool Ok, string Detail) Disconnect()
    {
        try
        {
            CodexConfigFile.Clear(ProviderId);
        }
        catch (Exception ex)
        {
            return (false, "还原 config.toml 失败：" + ex.Message);
        }
        _settings.Connected = false;
        _settings.StatusText = "未连接";
        SaveAndNotify();
        return (true, "已断开，config.toml 已还原");
    }

    /// <summary>Opens the pool's settings file with the shell.</summary>
    public void OpenConfig()
    {
        try
        {
            if (!File.Exists(_path))
                Save();
            Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn("Open codex-pool.json failed: " + ex.Message);
        }
    }

    private void Save() => JsonFile.Save(_path, _settings, _log);

    private void SaveAndNotify()
    {
        Save();
        Notify.Raise(_context, Changed);
    }
}
