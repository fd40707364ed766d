using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelreLin.Desktop.Capture;
using PelreLin.Desktop.Fences;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// The control centre: overview (stats, temperatures, memory release), the store, settings and
/// appearance, and a tab for each installed module. App keeps one for ever; closing only hides it.
/// </summary>
public partial class HubWindow : Window
{
    /// <summary>Hub tab, label, and the store module whose install state shows it (null: always shown).</summary>
    private static readonly (string Tab, string Label, string? Module)[] Tabs =
    [
        ("overview", "概览", null),
        ("store", "商店", null),
        ("desktop", "桌面分区", "desktop"),
        ("capture", "截图录屏", "capture"),
        ("timer", "计时器", "timer"),
        ("codex", "Codex 号池", "codex"),
        ("relay", "中转站", "relay"),
        ("reg", "注册表工具", "reg"),
        ("settings", "设置", null),
    ];

    /// <summary>
    /// The Hub* brushes: light value, and whether it takes the skin tint. The dark values are
    /// App.xaml's, kept the first time the palette is applied.
    /// </summary>
    private static readonly (string Key, string Light, bool Tint)[] Palette =
    [
        ("HubFg", "#1E293B", false),
        ("HubFgStrong", "#0F172A", false),
        ("HubFgMuted", "#64748B", false),
        ("HubHintFg", "#94A3B8", false),
        ("HubCardBg", "#CCFFFFFF", true),
        ("HubCardHoverBg", "#E6F1F5F9", true),
        ("HubCardBorder", "#1A0F172A", false),
        ("HubInputBg", "#E6FFFFFF", true),
        ("HubProgressTrack", "#1A0F172A", false),
        ("HubDanger", "#DC2626", false),
        ("HubBadgeInstalledBg", "#1A16A34A", false),
        ("HubBadgeInstalledFg", "#15803D", false),
        ("HubBadgeSoonBg", "#1A64748B", false),
        ("HubBadgeSoonFg", "#64748B", false),
        ("HubBadgeUpdateBg", "#1AD97706", false),
        ("HubBadgeUpdateFg", "#B45309", false),
        ("HubBadgeFreeBg", "#1A2563EB", false),
        ("HubBadgeFreeFg", "#1D4ED8", false),
    ];
    private static Dictionary<string, Color>? _darkPalette;

    private readonly LoggingService _log;
    private readonly ConfigService _config;
    private readonly AppConfig _appConfig;
    private readonly CaptureService? _capture;
    private readonly StoreService? _store;
    private readonly Dictionary<string, RadioButton> _nav = new();
    private readonly Dictionary<string, (Border Tile, TextBlock Name, TextBlock Value, TempDeviceFan Fan)> _tiles = new();
    private readonly DispatcherTimer _fanTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private RainbowBeatStrip? _beatStrip;
    private bool _beatSubscribed;
    private string _tab = "overview";
    private bool _syncing;
    private bool _exiting;

    public HubWindow(LoggingService log, ConfigService config, AppConfig appConfig, FenceService? fences, CaptureService? capture,
        StoreService? store, RelayService? relay, MailService? mail, CodexPoolService? codex, UpdateCheckService? updates,
        CrashLogService? crashes, AccountService? account)
    {
        InitializeComponent();
        _log = log;
        _config = config;
        _appConfig = appConfig;
        _capture = capture;
        _store = store;

        if (updates != null && crashes != null)
            SettingsTab.Attach(log, config, appConfig, updates, crashes);
        SettingsTab.ShowOrbRequested += () => ShowOrbRequested?.Invoke();
        SettingsTab.HideOrbRequested += () => HideOrbRequested?.Invoke();
        SettingsTab.ConfigChanged += () =>
        {
            RefreshPowerLine(null);
            ConfigChanged?.Invoke();
        };
        if (fences != null)
            DesktopTab.Attach(fences, config, appConfig);
        DesktopTab.OrganizeWithOrbChanged += () => DesktopOrganizeWithOrbChanged?.Invoke();
        if (store != null)
        {
            StoreTab.Attach(store, account, appConfig, config, () =>
            {
                ApplyTheme();
                ConfigChanged?.Invoke();
            });
            store.Changed += RebuildNav;
        }
        StoreTab.OpenModuleRequested += tab => SelectTab(tab);
        if (codex != null)
            CodexTab.Attach(codex, relay);
        if (relay != null)
        {
            RelayTab.Attach(relay);
            // The pool's banner also follows the pool's own connect and disconnect.
            if (codex != null)
                codex.Changed += () => RelayTab.Attach(relay);
        }
        if (capture != null)
        {
            capture.HistoryChanged += RebuildRecent;
            RebuildRecent();
        }

        CpuSub.Text = CpuTopology.FormatOverviewSub();
        _fanTimer.Tick += (_, _) =>
        {
            foreach (var tile in _tiles.Values)
                tile.Fan.Tick(_fanTimer.Interval.TotalSeconds);
        };
        AccentPicker.Applied += OnCustomAccentApplied;
        AccentPicker.Cancelled += () => AccentPopup.IsOpen = false;

        _syncing = true;
        HideOrbOnCaptureCheck.IsChecked = capture?.HideOrbOnCapture ?? appConfig.CaptureHideOrbOnCapture;
        HideOrbOnRecordCheck.IsChecked = capture?.HideOrbOnRecord ?? appConfig.CaptureHideOrbOnRecord;
        PinToggle.IsChecked = appConfig.TempsPinned;
        DarkThemeRadio.IsChecked = !IsLight;
        LightThemeRadio.IsChecked = IsLight;
        OpacitySlider.Value = Math.Clamp(double.IsFinite(appConfig.HubOpacity) ? appConfig.HubOpacity : 0.85, 0.35, 1);
        OpacityValue.Text = $"{OpacitySlider.Value * 100:0}%";
        _syncing = false;

        BuildSkins();
        RebuildNav();
        ApplyTheme();
        ApplyMusicBeatVisual();

        Activated += (_, _) => HubSessionChanged?.Invoke(true);
        IsVisibleChanged += (_, _) => OnVisibilityChanged();
        Closing += (_, e) =>
        {
            if (_exiting) return;
            e.Cancel = true;
            Hide();
        };
    }

    public event Action? ExitRequested;
    public event Action? ShowOrbRequested;
    public event Action? HideOrbRequested;
    public event Action? ConfigChanged;
    public event Action? ReleaseMemoryRequested;
    public event Action? HubShellOpacityChanged;
    public event Action? DesktopOrganizeWithOrbChanged;
    public event Action<bool>? TempsMonitoringNeeded;
    public event Action<bool>? TempsPinChanged;
    public event Action<bool>? HubSessionChanged;

    private bool IsLight => string.Equals(_appConfig.HubTheme, "light", StringComparison.OrdinalIgnoreCase);

    public void ApplyStats(SystemStatsSnapshot stats)
    {
        CpuText.Text = $"{stats.CpuPercent:0}%";
        MemText.Text = $"{stats.MemPercent:0}%";
        MemSub.Text = $"{stats.MemUsedMb / 1024:0.0} / {stats.MemTotalMb / 1024:0.0} GB";
        DiskText.Text = $"{stats.DiskPercent:0}%";
        NetDownText.Text = "↓ " + Speed(stats.NetDownBps);
        NetUpText.Text = "↑ " + Speed(stats.NetUpBps);
    }

    public void ApplyTemps(HardwareTempSnapshot temps)
    {
        SetTile("cpu", "CPU", temps.CpuCelsius);
        SetTile("gpu", string.IsNullOrWhiteSpace(temps.GpuName) ? "GPU" : temps.GpuName!, temps.GpuCelsius);
        SetTile("hot", "GPU 热点", temps.GpuHotSpotCelsius);
        SetTile("vram", "显存", temps.GpuMemoryCelsius);
        SetTile("board", "主板", temps.MotherboardCelsius);
        SetTile("mem", "内存", temps.MemoryCelsius);
        SetTile("disk", string.IsNullOrWhiteSpace(temps.StorageName) ? "硬盘" : temps.StorageName!, temps.StorageCelsius);
        TempEmpty.Visibility = _tiles.Values.Any(t => t.Tile.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;

        var gpu = new List<string>();
        if (temps.GpuLoadPercent is { } load) gpu.Add($"GPU 负载 {load:0}%");
        if (temps.GpuVramUsedMb is { } used && temps.GpuVramTotalMb is { } total && total > 1)
            gpu.Add($"显存 {used / 1024:0.0} / {total / 1024:0.0} GB");
        GpuLine.Text = string.Join(" · ", gpu);
        GpuLine.Visibility = gpu.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshPowerLine(temps);
    }

    public void ActivateOrShow(string? tab)
    {
        SelectTab(tab ?? _appConfig.HubTab);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void BeginUpdateDownloadUi(string message)
    {
        UpdatePanel.Visibility = Visibility.Visible;
        UpdateText.Text = message;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
    }

    public void ReportUpdateDownload(double percent) => UpdateProgress.Value = Math.Clamp(percent, 0, 100);

    public void EndUpdateDownloadUi(string? message)
    {
        UpdateProgress.Visibility = Visibility.Collapsed;
        UpdateText.Text = message ?? "";
        UpdatePanel.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Sets the pin toggle without raising TempsPinChanged.</summary>
    public void SyncTempsPinUi(bool pinned)
    {
        _syncing = true;
        PinToggle.IsChecked = pinned;
        _syncing = false;
    }

    /// <summary>The shell's fill alpha follows HubOpacity (0.35–1); the skin tints it.</summary>
    public void ApplyShellOpacityFromConfig()
    {
        var t = (Math.Clamp(double.IsFinite(_appConfig.HubOpacity) ? _appConfig.HubOpacity : 0.85, 0.35, 1) - 0.35) / 0.65;
        var alpha = (byte)Math.Round(60 + 195 * t);
        var skin = HubSkinTheme.FromConfig(_appConfig);
        var (r, g, b) = IsLight ? HubSkinTheme.TintRgb(248, 250, 252, skin) : HubSkinTheme.TintRgb(18, 20, 26, skin);
        Shell.Background = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
        Shell.BorderBrush = new SolidColorBrush(IsLight ? Color.FromArgb(0x40, 21, 35, 66) : Color.FromArgb(0x30, 255, 255, 255));
    }

    /// <summary>A rainbow strip along the bottom, fed by MusicBeatService while MusicReactiveBars is on.</summary>
    public void ApplyMusicBeatVisual()
    {
        var on = _appConfig.MusicReactiveBars;
        BeatHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            MusicBeatVisual.ApplyHostHeight(BeatHost, MusicBeatVisual.HubBaseHeight, _appConfig);
            _beatStrip ??= new RainbowBeatStrip(BeatStripHost);
            MusicBeatVisual.ApplyStrip(_beatStrip, _appConfig);
        }
        var want = on && IsVisible && !_exiting;
        if (want == _beatSubscribed)
            return;
        _beatSubscribed = want;
        if (want)
        {
            MusicBeatService.Subscribe(OnMusicLevels);
        }
        else
        {
            MusicBeatService.Unsubscribe(OnMusicLevels);
            _beatStrip?.Reset();
        }
    }

    public void PrepareExit()
    {
        _exiting = true;
        _fanTimer.Stop();
        ApplyMusicBeatVisual();
        Close();
    }

    // —— Navigation ——

    private bool IsTabAvailable(string tab)
    {
        var entry = Tabs.FirstOrDefault(t => t.Tab == tab);
        if (entry.Tab == null)
            return false;
        if (entry.Module == null || _store == null)
            return true;
        return _store.GetViews().Any(v => v.IsInstalled && v.Module.HubTab == entry.Module);
    }

    private void RebuildNav()
    {
        NavList.Children.Clear();
        _nav.Clear();
        foreach (var (tab, label, _) in Tabs.Where(t => IsTabAvailable(t.Tab)))
        {
            var button = new RadioButton
            {
                Content = label,
                GroupName = "HubNav",
                Style = (Style)FindResource("DesktopGroupRow"),
                IsChecked = tab == _tab,
                FontSize = 13,
            };
            button.Checked += (_, _) => { if (!_syncing) SelectTab(tab); };
            _nav[tab] = button;
            NavList.Children.Add(button);
        }
        if (!IsTabAvailable(_tab))
            SelectTab("overview");
    }

    private void SelectTab(string? tab)
    {
        if (string.IsNullOrWhiteSpace(tab) || !IsTabAvailable(tab))
            tab = "overview";
        _tab = tab;
        OverviewPage.Visibility = Show(tab == "overview");
        StoreTab.Visibility = Show(tab == "store");
        SettingsPage.Visibility = Show(tab == "settings");
        DesktopTab.Visibility = Show(tab == "desktop");
        CapturePage.Visibility = Show(tab == "capture");
        TimerTab.Visibility = Show(tab == "timer");
        CodexTab.Visibility = Show(tab == "codex");
        RelayPage.Visibility = Show(tab == "relay");
        RegTab.Visibility = Show(tab == "reg");
        // The timer's keys (Space, L, R) need the panel focused once it is shown.
        if (tab == "timer")
            TimerTab.Focus();
        _syncing = true;
        foreach (var (key, button) in _nav)
            button.IsChecked = key == tab;
        _syncing = false;
        if (_appConfig.HubTab != tab)
        {
            _appConfig.HubTab = tab;
            _config.Save(_appConfig);
        }
        SyncOverviewMonitoring();

        static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncOverviewMonitoring()
    {
        var overview = IsVisible && _tab == "overview";
        TempsMonitoringNeeded?.Invoke(overview);
        if (overview) _fanTimer.Start();
        else _fanTimer.Stop();
    }

    private void OnVisibilityChanged()
    {
        HubSessionChanged?.Invoke(IsVisible);
        SyncOverviewMonitoring();
        ApplyMusicBeatVisual();
    }

    // —— Overview ——

    private void SetTile(string id, string label, float? celsius)
    {
        if (!_tiles.TryGetValue(id, out var tile))
        {
            var fan = TempDeviceFan.Create(aio: false, label, 22);
            var value = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold };
            value.SetResourceReference(TextBlock.ForegroundProperty, "HubFgStrong");
            var name = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 110 };
            name.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
            var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            text.Children.Add(name);
            text.Children.Add(value);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(fan.Root);
            row.Children.Add(text);
            var border = new Border
            {
                Style = (Style)FindResource("HubCardPanel"),
                Padding = new Thickness(12, 8, 14, 8),
                Margin = new Thickness(0, 0, 8, 8),
                Child = row,
            };
            tile = (border, name, value, fan);
            _tiles[id] = tile;
            TempTiles.Children.Add(border);
        }
        tile.Name.Text = label;
        tile.Tile.Visibility = celsius is null ? Visibility.Collapsed : Visibility.Visible;
        tile.Value.Text = celsius is { } c ? $"{c:0}°C" : "";
        tile.Fan.SetFromCelsius(celsius);
    }

    private HardwareTempSnapshot? _lastTemps;

    private void RefreshPowerLine(HardwareTempSnapshot? temps)
    {
        temps ??= _lastTemps;
        _lastTemps = temps;
        if (!_appConfig.ShowPowerCost || temps?.TotalPowerWatts is not { } watts)
        {
            PowerLine.Visibility = Visibility.Collapsed;
            return;
        }
        var perHour = watts / 1000.0 * _appConfig.ElectricityYuanPerKwh;
        PowerLine.Text = $"整机功耗 {watts:0} W{(temps.PowerIsEstimated ? "（估算）" : "")} · 约 ¥{perHour:0.00}/小时";
        PowerLine.Visibility = Visibility.Visible;
    }

    private void OnPinToggled(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
            TempsPinChanged?.Invoke(PinToggle.IsChecked == true);
    }

    private void OnReleaseMemoryClick(object sender, RoutedEventArgs e) => ReleaseMemoryRequested?.Invoke();

    private void OnShowOrbClick(object sender, RoutedEventArgs e) => ShowOrbRequested?.Invoke();

    private void OnHideOrbClick(object sender, RoutedEventArgs e) => HideOrbRequested?.Invoke();

    private void OnExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();

    // —— Capture ——

    private async void OnCaptureClick(object sender, RoutedEventArgs e)
    {
        if (_capture == null)
            return;
        Hide();
        // The hub has to be gone from the screen before the desktop is frozen.
        await Task.Delay(250);
        _capture.BeginCapture();
    }

    private void OnRecordingHistoryClick(object sender, RoutedEventArgs e) => _capture?.ShowRecordingHistory(this);

    private void OnShotsFolderClick(object sender, RoutedEventArgs e) => _capture?.OpenShotsFolder();

    private void OnVideosFolderClick(object sender, RoutedEventArgs e) => _capture?.OpenVideosFolder();

    private void OnCaptureOptionChanged(object sender, RoutedEventArgs e)
    {
        if (_capture == null || _syncing)
            return;
        _capture.HideOrbOnCapture = HideOrbOnCaptureCheck.IsChecked == true;
        _capture.HideOrbOnRecord = HideOrbOnRecordCheck.IsChecked == true;
        _capture.PersistSettings();
    }

    private void RebuildRecent()
    {
        if (_capture == null)
            return;
        RecentHost.Children.Clear();
        foreach (var item in _capture.History.Take(8))
        {
            var button = new Button
            {
                Content = $"{item.Name} · {item.CreatedUtc.ToLocalTime():MM-dd HH:mm}",
                Style = (Style)FindResource("HubButton"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
            };
            var path = item.Path;
            button.Click += (_, _) => _capture.OpenItem(path);
            RecentHost.Children.Add(button);
        }
        if (RecentHost.Children.Count == 0)
            RecentHost.Children.Add(new TextBlock { Text = "还没有截图或录屏", Style = (Style)FindResource("HubMuted") });
    }

    // —— Appearance ——

    private void BuildSkins()
    {
        SkinHost.Children.Clear();
        foreach (var skin in HubSkinTheme.Official)
            SkinHost.Children.Add(SkinButton(skin.Label, skin.Preview, () => SetSkin(skin.Id)));
        SkinHost.Children.Add(SkinButton("自定义", HubSkinTheme.ParseAccent(_appConfig.HubSkinCustomAccent), OpenCustomAccent));
        SkinHost.Children.Add(SkinButton("照片", Colors.Gray, PickPhoto));
    }

    private Button SkinButton(string label, Color color, Action onClick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = new SolidColorBrush(color),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = row, Style = (Style)FindResource("HubButton"), Margin = new Thickness(0, 0, 6, 6) };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void SetSkin(string id)
    {
        _appConfig.HubSkin = id;
        SaveAppearance();
    }

    private void OpenCustomAccent()
    {
        AccentPicker.SetInitialColor(HubSkinTheme.ParseAccent(_appConfig.HubSkinCustomAccent));
        AccentPicker.ApplyChrome(IsLight);
        AccentPopup.IsOpen = true;
    }

    private void OnCustomAccentApplied(string hex)
    {
        AccentPopup.IsOpen = false;
        _appConfig.HubSkin = HubSkinTheme.CustomId;
        _appConfig.HubSkinCustomAccent = HubSkinTheme.NormalizeAccentHex(hex);
        BuildSkins();
        SaveAppearance();
    }

    private void PickPhoto()
    {
        if (HubSkinBackgroundStore.PickImage(this, "选择照片") is not { } path)
            return;
        _appConfig.HubAvatarPath = path;
        _appConfig.HubSkin = HubSkinTheme.PhotoId;
        SaveAppearance();
        StoreTab.RefreshProfileAvatar();
    }

    private void OnThemeChecked(object sender, RoutedEventArgs e)
    {
        if (_syncing)
            return;
        _appConfig.HubTheme = LightThemeRadio.IsChecked == true ? "light" : "dark";
        SaveAppearance();
    }

    private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || !IsInitialized)
            return;
        _appConfig.HubOpacity = Math.Round(e.NewValue, 2);
        OpacityValue.Text = $"{_appConfig.HubOpacity * 100:0}%";
        _config.Save(_appConfig);
        ApplyShellOpacityFromConfig();
        HubShellOpacityChanged?.Invoke();
    }

    private void SaveAppearance()
    {
        _config.Save(_appConfig);
        ApplyTheme();
        ConfigChanged?.Invoke();
    }

    /// <summary>Re-colours the Hub* brushes of the application, so every panel and window follows.</summary>
    public static void ApplyPalette(AppConfig config)
    {
        var light = string.Equals(config.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        var skin = HubSkinTheme.FromConfig(config);
        var resources = Application.Current.Resources;
        _darkPalette ??= Palette.ToDictionary(p => p.Key, p => ((SolidColorBrush)resources[p.Key]).Color);
        foreach (var (key, lightHex, tint) in Palette)
        {
            var c = light ? (Color)ColorConverter.ConvertFromString(lightHex) : _darkPalette[key];
            if (light && tint)
            {
                var (r, g, b) = HubSkinTheme.TintRgb(c.R, c.G, c.B, skin);
                c = Color.FromArgb(c.A, r, g, b);
            }
            resources[key] = new SolidColorBrush(c);
        }
        var accent = skin.Accent;
        resources["HubNavActiveBg"] = new SolidColorBrush(Color.FromArgb(light ? (byte)0x22 : (byte)0x33, accent.R, accent.G, accent.B));
        // On dark the active tab text is the accent lifted 40% towards white, so it stays readable.
        resources["HubNavActiveFg"] = new SolidColorBrush(light ? accent : Color.FromRgb(
            (byte)(accent.R + (255 - accent.R) * 0.4), (byte)(accent.G + (255 - accent.G) * 0.4), (byte)(accent.B + (255 - accent.B) * 0.4)));
        resources["HubStoreSubtabActiveBorder"] = new SolidColorBrush(accent);
        resources["CardBorderColor"] = light ? Color.FromArgb(0x1A, 0x0F, 0x17, 0x2A) : Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF);
    }

    /// <summary>The palette, the photo background and the shell, from the shared config.</summary>
    public void ApplyTheme()
    {
        ApplyPalette(_appConfig);
        var photo = HubSkinTheme.IsPhoto(_appConfig.HubSkin) ? HubSkinBackgroundStore.TryLoad(_appConfig.HubAvatarPath, 1280) : null;
        PhotoBackground.Source = photo;
        PhotoBackground.Visibility = photo != null ? Visibility.Visible : Visibility.Collapsed;
        ApplyShellOpacityFromConfig();
    }

    private void OnMusicLevels(float[] levels) => _beatStrip?.ApplyLevels(levels);

    // —— Window chrome ——

    private void OnHeadDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not ButtonBase)
        {
            try { DragMove(); } catch { /* not pressed */ }
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();

    private static string Speed(double bytesPerSecond) => bytesPerSecond switch
    {
        >= 1024 * 1024 => $"{bytesPerSecond / 1048576:0.0} MB/s",
        _ => $"{bytesPerSecond / 1024:0} KB/s",
    };
}
