namespace PelreLin.Desktop.Services;

/// <summary>
/// The module store: a compiled-in catalogue and the install records in
/// %AppData%\PelreLin\store.json. Nothing is downloaded; installing records the catalogue's version.
/// </summary>
public sealed class StoreService
{
    private static readonly StoreModule[] Catalogue =
    [
        new()
        {
            Id = "desktop-fences", Name = "桌面分区", HubTab = "desktop", Category = "productivity", LatestVersion = "1.2.0",
            Tagline = "玻璃分区整理桌面图标",
            Description = "按类型把桌面图标收进玻璃分区，双击空格显示或隐藏，随悬浮球自动整理。",
            Permissions = ["desktop", "filesystem", "registry"],
        },
        new()
        {
            Id = "capture", Name = "截图录屏", HubTab = "capture", Category = "productivity", LatestVersion = "1.0.0",
            BuiltinTab = true, Tagline = "区域截图、标注、贴图、长截图与录屏",
            Permissions = ["screen", "clipboard", "filesystem"],
        },
        new()
        {
            Id = "timer", Name = "计时器", HubTab = "timer", Category = "productivity", LatestVersion = "1.0.0",
            Tagline = "秒表与倒计时", Description = "秒表分段计时与倒计时提醒。",
        },
        new()
        {
            Id = "codex", Name = "Codex 号池", HubTab = "codex", Category = "developer", LatestVersion = "0.9.0",
            Tagline = "管理 Codex 账号并一键接入终端",
            Permissions = ["network", "config"],
        },
        new()
        {
            Id = "relay", Name = "中转站", HubTab = "relay", Category = "developer", LatestVersion = "0.9.0",
            Tagline = "OpenAI 兼容网关的测试、额度与一键连接",
            Permissions = ["network", "config"],
        },
        new() { Id = "mail", Name = "邮箱", HubTab = "mail", Category = "productivity", ComingSoon = true, Embedded = false, Tagline = "多账号邮件收取" },
        new() { Id = "speed", Name = "网速测试", HubTab = "speed", Category = "productivity", ComingSoon = true, Embedded = false, Tagline = "测量下载与上传速度" },
        new() { Id = "reg", Name = "注册表工具", HubTab = "reg", Category = "developer", ComingSoon = true, Embedded = false, Tagline = "常用注册表开关" },
        new() { Id = "pc-build", Name = "装机助手", HubTab = "pc-build", Category = "productivity", ComingSoon = true, Embedded = false, Tagline = "硬件清单与装机建议" },
    ];

    private const string FencesMigratedKey = "migrated.desktop-fences";

    private readonly LoggingService _log;
    private readonly SynchronizationContext? _context;
    private readonly string _path;
    private readonly Dictionary<string, string> _installed;

    public StoreService(LoggingService log)
    {
        _log = log;
        _context = SynchronizationContext.Current;
        _path = JsonFile.PathOf("store.json");
        _installed = JsonFile.Load<Dictionary<string, string>>(_path, log);
    }

    public event Action? Changed;

    public IReadOnlyList<StoreModuleView> GetViews() => Catalogue.Select(ViewOf).ToList();

    public StoreModuleView? GetView(string id)
    {
        var module = Catalogue.FirstOrDefault(m => m.Id == id);
        return module == null ? null : ViewOf(module);
    }

    public bool IsInstalled(string id) => GetView(id)?.IsInstalled == true;

    public bool Install(string id)
    {
        var view = GetView(id);
        if (view == null || view.Module.ComingSoon || view.Module.BuiltinTab)
            return false;
        _installed[id] = view.Module.LatestVersion;
        _log.Info($"Store: installed {id} v{view.Module.LatestVersion}");
        SaveAndNotify();
        return true;
    }

    public bool Uninstall(string id)
    {
        var view = GetView(id);
        if (view is not { CanUninstall: true } || !_installed.Remove(id))
            return false;
        _log.Info($"Store: uninstalled {id}");
        SaveAndNotify();
        return true;
    }

    /// <summary>The number of installed modules older than the catalogue.</summary>
    public int CheckUpdates() => GetViews().Count(v => v.HasUpdate);

    public static string PermissionLabel(string permission) => permission switch
    {
        "desktop" => "管理桌面图标与窗口",
        "filesystem" => "读写本地文件",
        "registry" => "修改当前用户注册表",
        "screen" => "截取屏幕画面",
        "clipboard" => "读写剪贴板",
        "network" => "访问网络",
        "config" => "修改 Codex 配置文件",
        _ => permission,
    };

    /// <summary>
    /// Fences made before the store existed keep being restored: record the module once. That the
    /// migration has run is kept in store.json too, so an uninstall is not undone at the next start.
    /// </summary>
    public bool TryMigrateDesktopFencesFromLayout()
    {
        if (!_installed.TryAdd(FencesMigratedKey, "1"))
            return false;
        var migrate = !_installed.ContainsKey("desktop-fences") && new FenceLayoutStore(_log).Load().Fences is { Count: > 0 };
        if (migrate)
        {
            _installed["desktop-fences"] = GetView("desktop-fences")!.Module.LatestVersion;
            _log.Info("Store: desktop-fences migrated from an existing fence layout");
        }
        SaveAndNotify();
        return migrate;
    }

    /// <summary>Screen capture is a built-in tab now: drop an old install record of it.</summary>
    public bool TryMigrateScreenCaptureBuiltin()
    {
        if (!_installed.Remove("capture"))
            return false;
        SaveAndNotify();
        return true;
    }

    private StoreModuleView ViewOf(StoreModule module)
    {
        var recorded = _installed.TryGetValue(module.Id, out var version);
        return new StoreModuleView
        {
            Module = module,
            IsInstalled = module.BuiltinTab || (recorded && !module.ComingSoon),
            InstalledVersion = module.BuiltinTab ? module.LatestVersion : recorded ? version : null,
        };
    }

    private void SaveAndNotify()
    {
        JsonFile.Save(_path, _installed, _log);
        Notify.Raise(_context, Changed);
    }
}
