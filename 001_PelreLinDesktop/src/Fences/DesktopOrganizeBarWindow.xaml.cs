/*
 * Drives a small glass toolbar window for desktop organizing: it reflects and edits fence layout
 * presets, fence visibility, native icon hiding, the orb and several opacity and music-bar
 * settings, and switches flag wallpapers. State comes from the injected FenceService and
 * AppConfig. RefreshChrome copies that state into the controls while the _syncing flag is raised,
 * so the change handlers skip it and only user edits reach the services and the saved config.
 * Actions that leave the window (hub, guide, missing module) set _closing before Close so deferred
 * focus callbacks do nothing. The window listens to the fence service's LayoutChanged and the
 * music beat service, and detaches from both in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelreLin.Desktop.Hub;
using PelreLin.Desktop.Orb;
using PelreLin.Desktop.Services;
using Screen = System.Windows.Forms.Screen;

namespace PelreLin.Desktop.Fences;

/// <summary>桌面整理玻璃工具条。</summary>
public partial class DesktopOrganizeBarWindow : Window
{
    private readonly FenceService _fences;
    private readonly StoreService _store;
    private readonly ConfigService _config;
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Callbacks supplied by the owner; the optional ones may be null and are invoked with ?. so
    /// that a missing callback is skipped.
    /// </summary>
    private readonly Action _openDesktopHub;
    private readonly Action _openHub;
    private readonly Func<bool> _isOrbVisible;
    private readonly Action _showOrb;
    private readonly Action _hideOrb;
    private readonly Action? _organizeWithOrbChanged;
    private readonly Action? _appearanceChanged;
    private readonly Action? _keepOrbAbove;

    /// <summary>
    /// Raised while code sets checkboxes and sliders itself, so the Checked and ValueChanged
    /// handlers can tell those programmatic changes apart from user clicks and skip saving or
    /// calling services.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set just before every deliberate Close so that queued ReclaimFocusSoon callbacks do not try
    /// to activate a closing window.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Currently selected layout preset; falls back to "classic" whenever the layout's preset is
    /// blank.
    /// </summary>
    private string _preset = "classic";
    /// <summary>
    /// Allows only one wallpaper apply at a time; a second request while it is true only shows a
    /// toast.
    /// </summary>
    private bool _wallpaperBusy;
    private bool _lightTheme;
    /// <summary>
    /// Token for the running wallpaper apply; replaced for each new apply and cancelled on close.
    /// </summary>
    private CancellationTokenSource? _wallpaperCts;
    private RainbowBeatStrip? _footerBeat;
    /// <summary>
    /// Tracks whether OnMusicLevels is registered with MusicBeatService, so SyncMusicBeat
    /// subscribes at most once and StopMusicBeat unsubscribes only when needed.
    /// </summary>
    private bool _musicBeatSubscribed;

    public DesktopOrganizeBarWindow(
        FenceService fences,
        StoreService store,
        ConfigService config,
        AppConfig appConfig,
        Action openDesktopHub,
        Action openHub,
        Func<bool> isOrbVisible,
        Action showOrb,
        Action hideOrb,
        Action? organizeWithOrbChanged = null,
        Action? appearanceChanged = null,
        Action? keepOrbAbove = null)
    {
        // InitializeComponent must run first so named elements such as FooterBeatHost exist before
        // any handler below can touch them.
        InitializeComponent();
        _fences = fences;
        _store = store;
        _config = config;
        _appConfig = appConfig;
        _openDesktopHub = openDesktopHub;
        _openHub = openHub;
        _isOrbVisible = isOrbVisible;
        _showOrb = showOrb;
        _hideOrb = hideOrb;
        _organizeWithOrbChanged = organizeWithOrbChanged;
        _appearanceChanged = appearanceChanged;
        _keepOrbAbove = keepOrbAbove;
        // The theme is light only when HubTheme equals "light" in any letter case; a null config
        // or any other value gives the dark palette.
        _lightTheme = string.Equals(appConfig?.HubTheme, "light", StringComparison.OrdinalIgnoreCase);

        // Applying the palette and glass fill at SourceInitialized means the first rendered frame
        // already has the right colours; Loaded repeats it and adds the layout-dependent steps.
        SourceInitialized += (_, _) =>
        {
            ApplyTheme(_lightTheme);
            ApplyOpacityVisual(CurrentFenceOpacity());
        };
        Loaded += (_, _) =>
        {
            ApplyTheme(_lightTheme);
            ApplyOpacityVisual(CurrentFenceOpacity());
            UpdateRootClip();
            RefreshChrome();
            // The strip is created lazily here because FooterBeatHost needs to be part of the
            // loaded tree; SyncMusicBeat then decides whether it receives levels.
            _footerBeat ??= new RainbowBeatStrip(FooterBeatHost);
            SyncMusicBeat();
            KeepOrbAbove();
        };
        // Visibility changes start or stop the music subscription, so a hidden toolbar does not
        // keep processing audio levels.
        IsVisibleChanged += (_, _) => SyncMusicBeat();
        Activated += (_, _) => KeepOrbAbove();

        // Subscribed for the lifetime of the window and removed in OnClosed.
        _fences.LayoutChanged += OnLayoutChanged;
    }

    /// <summary>打开时定位到屏幕顶部水平居中。</summary>
    public void ShowNearCursor()
    {
        // Controls are refreshed before positioning so the measured size reflects the current
        // content, for example whether the create button is collapsed.
        RefreshChrome();
        PositionTopCenter();

        if (!IsVisible) Show();

        // 用 Topmost 抢到最前台（只参与置顶排序，不触发 Reposition）；
        // 取消锁定后悬浮球 Window 自己会回到最顶层。
        Topmost = true;
        Activate();
        Focus();
        Topmost = false;
        SyncMusicBeat();
        KeepOrbAbove();
    }

    /// <summary>
    /// Asks the owner to restore the orb above this window, but only while the orb is visible; any
    /// exception from the callback is swallowed.
    /// </summary>
    private void KeepOrbAbove()
    {
        if (!_isOrbVisible()) return;
        try { _keepOrbAbove?.Invoke(); } catch { }
    }

    /// <summary>
    /// Prefers the saved config value, clamped to 0..1, when it is a finite number; NaN or
    /// infinity, or a null config, falls back to the fence service's current opacity.
    /// </summary>
    private double CurrentFenceOpacity()
    {
        if (_appConfig is not null && double.IsFinite(_appConfig.FenceOpacity))
            return Math.Clamp(_appConfig.FenceOpacity, 0, 1);
        return _fences.FenceOpacity;
    }

    public void ApplyTheme(bool light)
    {
        // Stored before ApplyOpacityVisual runs, because the sheen levels and glass fills read
        // _lightTheme.
        _lightTheme = light;
        var skin = HubSkinTheme.FromConfig(_appConfig);
        ApplyOrgPalette(light, skin);
        ApplyOpacityVisual(CurrentFenceOpacity());
        // 标题栏关闭按钮 / 状态点的颜色写死在 XAML，
        // 切换主题时也要手动刷新。
        if (CloseBtn is not null)
            CloseBtn.Foreground = BrushOf(light ? "#64748B" : "#C8D0DC");
        if (TitleDot is not null)
            TitleDot.Fill = BrushOf(AccentForUi(skin, light));
    }

    /// <summary>深色模式给 accent 提一档亮度（饱和色会被深底「吃掉」），浅色直接用原色。</summary>
    private static string AccentForUi(HubSkinTheme.Skin skin, bool light) =>
        light ? HubSkinTheme.AccentHex(skin) : LiftAccent(skin.Accent);

    /// <summary>
    /// Moves each channel 35% of the way toward 255: a channel of 100 becomes 100 + 155 × 0.35 =
    /// 154.25, truncated to 154, written as 9A; 255 stays 255.
    /// </summary>
    private static string LiftAccent(System.Windows.Media.Color c)
    {
        byte Lift(byte v) => (byte)Math.Clamp(v + (255 - v) * 0.35, 0, 255);
        return $"#{Lift(c.R):X2}{Lift(c.G):X2}{Lift(c.B):X2}";
    }

    /// <summary>
    /// Replaces the brush resources the XAML looks up by key; keys set here override values of the
    /// same key defined higher up, so both branches must set every key to avoid a stale colour from
    /// the other theme.
    /// </summary>
    private void ApplyOrgPalette(bool light, HubSkinTheme.Skin skin)
    {
        // Eight-digit hex strings are ARGB, so the first byte is alpha, for example 22 in
        // "#220F172A" gives a faint tint.
        void Set(string key, string hex) => Resources[key] = BrushOf(hex);

        string accent = AccentForUi(skin, light);

        if (light)
        {
            Set("OrgFg", "#1E293B");
            Set("OrgFgStrong", "#0F172A");
            Set("OrgFgMuted", "#64748B");
            Set("OrgSep", "#220F172A");
            Set("OrgCardBg", "#66FFFFFF");
            Set("OrgCardBorder", "#280F172A");
            Set("OrgItemBorder", "#280F172A");
            Set("OrgItemHoverBg", "#14000000");
            Set("OrgItemHoverBorder", "#330F172A");
            Set("OrgToggleBg", "#0A000000");
            Set("OrgToggleCheckedBg", HubSkinTheme.AccentArgb(skin, 0x22));
            Set("OrgToggleCheckedBorder", HubSkinTheme.AccentArgb(skin, 0x66));
            Set("OrgCheckFg", accent);
            Set("OrgPresetFg", "#64748B");
            Set("OrgPresetCheckedFg", "#0F172A");
            Set("OrgPresetBg", "#0A000000");
            Set("OrgPresetBorder", "#220F172A");
            Set("OrgPresetHoverBg", "#10000000");
            Set("OrgPresetCheckedBg", HubSkinTheme.AccentArgb(skin, 0x22));
            Set("OrgPresetCheckedBorder", HubSkinTheme.AccentArgb(skin, 0xAA));
            Set("OrgSliderTrack", "#330F172A");
        }
        else
        {
            Set("OrgFg", "#F3F4F6");
            Set("OrgFgStrong", "#F5F7FA");
            Set("OrgFgMuted", "#8B95A3");
            Set("OrgSep", "#14FFFFFF");
            Set("OrgCardBg", "#0AFFFFFF");
            Set("OrgCardBorder", "#14FFFFFF");
            Set("OrgItemBorder", "#18FFFFFF");
            Set("OrgItemHoverBg", "#22FFFFFF");
            Set("OrgItemHoverBorder", "#30FFFFFF");
            Set("OrgToggleBg", "#0AFFFFFF");
            Set("OrgToggleCheckedBg", HubSkinTheme.AccentArgb(skin, 0x18));
            Set("OrgToggleCheckedBorder", HubSkinTheme.AccentArgb(skin, 0x55));
            Set("OrgCheckFg", accent);
            Set("OrgPresetFg", "#A8B4C0");
            Set("OrgPresetCheckedFg", "#F8FAFC");
            Set("OrgPresetBg", "#0AFFFFFF");
            Set("OrgPresetBorder", "#14FFFFFF");
            Set("OrgPresetHoverBg", "#18FFFFFF");
            Set("OrgPresetCheckedBg", HubSkinTheme.AccentArgb(skin, 0x28));
            Set("OrgPresetCheckedBorder", HubSkinTheme.AccentArgb(skin, 0xAA));
            Set("OrgSliderTrack", "#22FFFFFF");
        }
    }

    /// <summary>
    /// Frozen brushes are read-only, so the shared instances can be reused across resources without
    /// change tracking; an invalid hex string makes ColorConverter throw.
    /// </summary>
    private static SolidColorBrush BrushOf(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The slider value is mapped through FenceGlassOpacity.ToT before use; at t up to 0.01 both
    /// sheens are hidden and the root border becomes fully transparent, with an early return so no
    /// skin fill is computed.
    /// </summary>
    private void ApplyOpacityVisual(double opacity)
    {
        double t = FenceGlassOpacity.ToT(opacity);
        if (SheenTop is not null)
        {
            // Dark theme at t = 1 gives 0.55 + 0.45 = 1.0; light theme at t = 0.5 gives 0.35 +
            // 0.225 = 0.575.
            SheenTop.Opacity = t <= 0.01 ? 0 : Math.Clamp((_lightTheme ? 0.35 : 0.55) + 0.45 * t, 0, 1);
        }

        if (SheenDiag is not null)
        {
            // The diagonal sheen fades as t rises: dark at t = 1 gives 0.35 × 0.65 = 0.2275, light
            // at t = 0.5 gives 0.22 × 0.825 = 0.1815.
            SheenDiag.Opacity = t <= 0.01 ? 0 : (_lightTheme ? 0.22 : 0.35) * (1 - t * 0.35);
        }

        FenceGlassOpacity.ApplyShell(this, t);

        if (t <= 0.01)
        {
            RootBorder.Background = Brushes.Transparent;
            RootBorder.BorderBrush = Brushes.Transparent;
            return;
        }

        var skin = HubSkinTheme.FromConfig(_appConfig);
        RootBorder.Background = FenceGlassOpacity.BodyFill(t, _lightTheme, skin);
        RootBorder.BorderBrush = FenceGlassOpacity.BorderFill(t, _lightTheme, skin);
    }

    /// <summary>
    /// Forces a measure and arrange so ActualWidth and ActualHeight are usable even before the
    /// first show, then places the window on the screen that contains the mouse pointer.
    /// </summary>
    private void PositionTopCenter()
    {
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Arrange(new Rect(DesiredSize));
        UpdateLayout();

        // Screen working areas are in physical pixels while Left and Top are in device-independent
        // units, so the edges are divided by the DPI scale.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var area = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;

        // 优先用实际尺寸，尚未布局时退回 DesiredSize 与最小值中的较大者
        double w = ActualWidth > 0 ? ActualWidth : Math.Max(DesiredSize.Width, 460);
        double h = ActualHeight > 0 ? ActualHeight : Math.Max(DesiredSize.Height, 320);

        // Example: a working area from 0 to 1920 pixels at 150% scale spans 0 to 1280 units; a
        // 460-wide window gets centerX = (1280 − 460) / 2 = 410.
        double screenL = area.Left / dpi.DpiScaleX;
        double screenT = area.Top / dpi.DpiScaleY;
        double screenR = area.Right / dpi.DpiScaleX;
        double screenB = area.Bottom / dpi.DpiScaleY;
        double screenW = screenR - screenL;
        double centerX = screenL + (screenW - w) / 2;

        double top;
        // When the fence service reports a fence top, the toolbar aligns to it; otherwise it sits
        // 24 units below the top of the working area.
        if (_fences.TryGetFenceTop(out double fenceTop))
            top = fenceTop;                 // 顶边贴着分区区域顶部
        else
            top = screenT + 24;

        // Math.Max keeps the clamp maximum at least equal to the minimum, since Math.Clamp throws
        // when min exceeds max, which would happen on a screen narrower or shorter than the window
        // plus margins.
        Left = Math.Clamp(centerX, screenL + 8, Math.Max(screenL + 8, screenR - w - 8));
        Top = Math.Clamp(top, screenT + 4, Math.Max(screenT + 4, screenB - h - 8));
    }

    /// <summary>
    /// Copies service and config state into every control under _syncing so the matching handlers
    /// do not save or re-apply those values.
    /// </summary>
    private void RefreshChrome()
    {
        _syncing = true;
        _preset = string.IsNullOrWhiteSpace(_fences.Layout.Preset) ? "classic" : _fences.Layout.Preset;
        SetPresetChecked(_preset);
        FencesToggle.IsChecked = _fences.FencesVisible;
        HideIconsToggle.IsChecked = DesktopNativeIcons.IsHidden();
        OrbToggle.IsChecked = _isOrbVisible();
        OrganizeWithOrbToggle.IsChecked = _appConfig?.DesktopOrganizeWithOrb ?? false;
        double fenceOp = _appConfig is not null && double.IsFinite(_appConfig.FenceOpacity)
            ? Math.Clamp(_appConfig.FenceOpacity, 0, 1)
            : _fences.FenceOpacity;
        FenceOpacitySlider.Value = fenceOp;
        FenceOpacityValue.Text = $"{fenceOp * 100:0}%";
        ApplyOpacityVisual(fenceOp);
        // The control panel opacity range is 0.35..1.0 with a default of 0.85, the same range
        // OnHubOpacityChanged enforces, so the slider and the saved value agree.
        double hubOp = _appConfig is not null && double.IsFinite(_appConfig.HubOpacity)
            ? Math.Clamp(_appConfig.HubOpacity, 0.35, 1.0)
            : 0.85;
        HubOpacitySlider.Value = hubOp;
        HubOpacityValue.Text = $"{hubOp * 100:0}%";
        // Orb opacity uses the range 0.30..1.0 with a default of 1.0, matching
        // OnBallOpacityChanged.
        double ballOp = _appConfig is not null && double.IsFinite(_appConfig.BallOpacity)
            ? Math.Clamp(_appConfig.BallOpacity, 0.30, 1.0)
            : 1.0;
        BallOpacitySlider.Value = ballOp;
        BallOpacityValue.Text = $"{ballOp * 100:0}%";
        double beatH = MusicBeatVisual.ClampHeightScale(_appConfig?.MusicBeatHeightScale ?? 1.0);
        MusicBeatHeightSlider.Value = beatH;
        MusicBeatHeightValue.Text = $"{beatH * 100:0}%";
        double beatSense = MusicBeatVisual.ClampSensitivity(_appConfig?.MusicBeatSensitivity ?? 1.0);
        MusicBeatSensitivitySlider.Value = beatSense;
        MusicBeatSensitivityValue.Text = $"{beatSense * 100:0}%";
        ApplyMusicBeatVisual();
        bool has = HasFences();
        int n = _fences.FenceCount;
        // The larger of the live fence count and the layout's stored fence count is shown: 0 live
        // fences with 3 in the layout reads as 3.
        StatusText.Text = has ? $"{Math.Max(n, _fences.Layout.Fences.Count)} 个分区 · 点布局可切换" : "尚未创建分区 · 先选布局再创建";
        CreateBtn.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        RefreshWallpaperFlagLabel();
        _syncing = false;
    }

    private void RefreshWallpaperFlagLabel()
    {
        string label = FlagWallpaperService.GetAppliedFlagDisplayName();
        WallpaperFlagText.Text = "当前壁纸：" + label;
    }

    /// <summary>
    /// Counts as having fences if either the live fences or the saved layout list any, so a layout
    /// with fences not currently created still disables creation.
    /// </summary>
    private bool HasFences() => _fences.FenceCount > 0 || _fences.Layout.Fences.Count > 0;

    /// <summary>
    /// Only radio buttons in the "OrgPreset" group with a string Tag are touched; the tag is
    /// compared case-insensitively, and a preset with no matching tag leaves all of them unchecked.
    /// </summary>
    private void SetPresetChecked(string preset)
    {
        foreach (var rb in FindVisualChildren<RadioButton>(this))
        {
            if (rb.GroupName != "OrgPreset" || rb.Tag is not string tag) continue;
            rb.IsChecked = string.Equals(tag, preset, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Depth-first, lazy walk of the visual tree, yielding each match before its descendants;
    /// elements whose templates have not been applied yet are not in the tree and are not found.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                yield return match;
            foreach (var desc in FindVisualChildren<T>(child))
                yield return desc;
        }
    }

    /// <summary>
    /// Returns true when the "desktop-fences" module is installed; otherwise, including when the
    /// store is null, it toasts, closes this window, opens the desktop hub and returns false, so
    /// callers must stop at once.
    /// </summary>
    private bool EnsureModule()
    {
        if (_store?.IsInstalled("desktop-fences") == true) return true;
        GlassChrome.Toast("请先在商店安装「桌面分区」模块", this, 2200);
        _closing = true;
        Close();
        _openDesktopHub();
        return false;
    }

    /// <summary>
    /// An empty enabled-group list falls back to four built-in group keys, so syncing and creating
    /// never run with no groups.
    /// </summary>
    private IReadOnlyList<string> EnabledGroups()
    {
        var en = _fences.Layout.EnabledGroups;
        return en.Count > 0 ? en : new List<string> { "frequent", "apps", "docs", "dl" };
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureModule()) return;
        if (HasFences())
        {
            GlassChrome.Toast("已有分区，直接点布局方案即可切换", this, 2200);
            ReclaimFocusSoon();
            return;
        }

        // Creation runs only when no fences exist; with existing fences the user is told to switch
        // via the preset buttons instead.
        RetainOpen();
        ApplyPresetLayout(_preset, created: true);
    }

    private void OnScanClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureModule()) return;
        RetainOpen();
        var r = _fences.Scan();
        StatusText.Text = $"已扫描 {r.Items.Count} 项";
        GlassChrome.Toast($"已扫描 {r.Items.Count} 个快捷方式", this, 2200);
        ReclaimFocusSoon();
    }

    private void OnSyncClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureModule()) return;
        RetainOpen();
        _fences.SyncIconsOnly(EnabledGroups());
        RefreshChrome();
        GlassChrome.Toast("已同步图标", this, 2200);
        ReclaimFocusSoon();
    }

    private void OnFencesToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing || !EnsureModule()) return;
        RetainOpen();
        // Without fences the toggle is reset to unchecked under _syncing, so resetting it does not
        // re-enter this handler.
        if (_fences.FenceCount == 0 && _fences.Layout.Fences.Count == 0)
        {
            _syncing = true;
            FencesToggle.IsChecked = false;
            _syncing = false;
            GlassChrome.Toast("请先创建玻璃分区", this, 2200);
            ReclaimFocusSoon();
            return;
        }

        _fences.SetFencesVisible(FencesToggle.IsChecked == true);
        StatusText.Text = FencesToggle.IsChecked == true ? "分区已显示" : "分区已隐藏";
        ReclaimFocusSoon();
    }

    private void OnHideIconsToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        RetainOpen();
        // If hiding or showing the native icons throws, the toggle is re-read from the real icon
        // state so it never shows a state that failed to apply.
        try
        {
            DesktopNativeIcons.SetHidden(HideIconsToggle.IsChecked == true);
            StatusText.Text = HideIconsToggle.IsChecked == true ? "已隐藏系统桌面图标" : "已显示系统桌面图标";
            ReclaimFocusSoon();
        }
        catch (Exception ex)
        {
            _syncing = true;
            HideIconsToggle.IsChecked = DesktopNativeIcons.IsHidden();
            _syncing = false;
            GlassChrome.Toast("切换失败：" + ex.Message, this, 2200);
            ReclaimFocusSoon();
        }
    }

    private void OnFenceOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The IsLoaded check ignores values raised before the window has loaded; the visual is
        // updated first, then the fence service, then the config is saved, with save failures
        // ignored.
        if (_syncing || !IsLoaded) return;
        RetainOpen(1200);
        double v = Math.Clamp(e.NewValue, 0.0, 1.0);
        FenceOpacityValue.Text = $"{v * 100:0}%";
        ApplyOpacityVisual(v);
        _fences.SetFenceOpacity(v);
        if (_appConfig is not null && _config is not null)
        {
            _appConfig.FenceOpacity = v;
            try { _config.Save(_appConfig); }
            catch { }
        }
        StatusText.Text = $"分区透明度 {v * 100:0}%";
    }

    private void OnHubOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || !IsLoaded || _appConfig is null || _config is null) return;
        RetainOpen(1200);
        // Example: dragging the slider to 0.2 stores 0.35 and shows 35%.
        double v = Math.Clamp(e.NewValue, 0.35, 1.0);
        HubOpacityValue.Text = $"{v * 100:0}%";
        _appConfig.HubOpacity = v;
        try { _config.Save(_appConfig); }
        catch { }
        // The owner callback lets other windows pick up the new appearance; its exceptions are
        // swallowed so a failing listener does not break the slider.
        try { _appearanceChanged?.Invoke(); }
        catch { }
        StatusText.Text = $"控制面板透明度 {v * 100:0}%";
    }

    private void OnBallOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || !IsLoaded || _appConfig is null || _config is null) return;
        RetainOpen(1200);
        double v = Math.Clamp(e.NewValue, 0.30, 1.0);
        BallOpacityValue.Text = $"{v * 100:0}%";
        _appConfig.BallOpacity = v;
        try { _config.Save(_appConfig); }
        catch { }
        try { _appearanceChanged?.Invoke(); }
        catch { }
        StatusText.Text = $"悬浮球透明度 {v * 100:0}%";
    }

    private void OnMusicBeatHeightChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || !IsLoaded || _appConfig is null || _config is null) return;
        RetainOpen(1200);
        double v = MusicBeatVisual.ClampHeightScale(e.NewValue);
        MusicBeatHeightValue.Text = $"{v * 100:0}%";
        _appConfig.MusicBeatHeightScale = v;
        try { _config.Save(_appConfig); }
        catch { }
        ApplyMusicBeatVisual();
        try { _appearanceChanged?.Invoke(); }
        catch { }
        StatusText.Text = $"音律高度 {v * 100:0}%";
    }

    private void OnMusicBeatSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing || !IsLoaded || _appConfig is null || _config is null) return;
        RetainOpen(1200);
        double v = MusicBeatVisual.ClampSensitivity(e.NewValue);
        MusicBeatSensitivityValue.Text = $"{v * 100:0}%";
        _appConfig.MusicBeatSensitivity = v;
        try { _config.Save(_appConfig); }
        catch { }
        ApplyMusicBeatVisual();
        try { _appearanceChanged?.Invoke(); }
        catch { }
        StatusText.Text = $"音律灵敏度 {v * 100:0}%";
    }

    private void ApplyMusicBeatVisual()
    {
        MusicBeatVisual.ApplyHostHeight(FooterBeatHost, MusicBeatVisual.OrganizeBaseHeight, _appConfig);
        MusicBeatVisual.ApplyStrip(_footerBeat, _appConfig);
    }

    /// <summary>伙伴设置/开关等场景下统一刷新分区面板音律条高度与灵敏度。</summary>
    public void ApplyMusicBeatVisualFromConfig()
    {
        if (!IsLoaded) return;
        _syncing = true;
        try
        {
            double beatH = MusicBeatVisual.ClampHeightScale(_appConfig?.MusicBeatHeightScale ?? 1.0);
            MusicBeatHeightSlider.Value = beatH;
            MusicBeatHeightValue.Text = $"{beatH * 100:0}%";
            double beatSense = MusicBeatVisual.ClampSensitivity(_appConfig?.MusicBeatSensitivity ?? 1.0);
            MusicBeatSensitivitySlider.Value = beatSense;
            MusicBeatSensitivityValue.Text = $"{beatSense * 100:0}%";
        }
        finally { _syncing = false; }
        ApplyMusicBeatVisual();
    }

    private void OnOrbToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        RetainOpen();
        try
        {
            // On failure the toggle is set back to the orb's actual visibility under _syncing and
            // the error is shown.
            if (OrbToggle.IsChecked == true)
            {
                _showOrb();
                StatusText.Text = "悬浮球已显示";
            }
            else
            {
                _hideOrb();
                StatusText.Text = "悬浮球已隐藏";
            }
        }
        catch (Exception ex)
        {
            _syncing = true;
            OrbToggle.IsChecked = _isOrbVisible();
            _syncing = false;
            GlassChrome.Toast("切换失败：" + ex.Message, this, 2200);
        }
        ReclaimFocusSoon();
    }

    private void OnOrganizeWithOrbToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing || _appConfig is null || _config is null) return;
        RetainOpen();
        // The setting is saved before the owner is notified, so the callback sees the new value.
        _appConfig.DesktopOrganizeWithOrb = OrganizeWithOrbToggle.IsChecked == true;
        try { _config.Save(_appConfig); }
        catch { }
        try { _organizeWithOrbChanged?.Invoke(); }
        catch { }
        StatusText.Text = _appConfig.DesktopOrganizeWithOrb ? "已开启跟随悬浮球" : "已关闭跟随悬浮球";
        ReclaimFocusSoon();
    }

    private void OnApplyWallpaperClick(object sender, RoutedEventArgs e)
    {
        _ = ApplyWallpaperAsync(forceRefresh: false, advanceCountry: false);
    }

    private void OnNextWallpaperClick(object sender, RoutedEventArgs e)
    {
        _ = ApplyWallpaperAsync(forceRefresh: false, advanceCountry: true);
    }

    /// <summary>
    /// A message returned in err is shown even on success; otherwise a default text is used.
    /// </summary>
    private void OnRestoreWallpaperClick(object sender, RoutedEventArgs e)
    {
        RetainOpen();
        if (DesktopWallpaper.TryRestoreOriginal(out string? err))
        {
            StatusText.Text = err ?? "已恢复原壁纸";
            RefreshWallpaperFlagLabel();
            GlassChrome.Toast(err ?? "已恢复原壁纸", this, 2200);
        }
        else
            GlassChrome.Toast(err ?? "无法还原", this, 2200);
        ReclaimFocusSoon();
    }

    /// <summary>
    /// Optionally advances to the next flag after the one currently applied (or the orb's flag when
    /// none is applied), making the orb use the flag theme; then, if that flag has a scene, runs
    /// the apply with a fresh cancellation token and reports the result.
    /// </summary>
    private async Task ApplyWallpaperAsync(bool forceRefresh, bool advanceCountry)
    {
        if (_appConfig is null || _config is null)
        {
            GlassChrome.Toast("配置未就绪", this, 2200);
            return;
        }
        if (_wallpaperBusy)
        {
            GlassChrome.Toast("正在切换壁纸，请稍候…", this, 2200);
            return;
        }

        string? flag = _appConfig.BallFlag;
        if (advanceCountry)
        {
            // When the advance yields no flag, nothing is saved and no wallpaper work starts.
            flag = FlagPickerOrder.NextWithWallpaper(
                FlagWallpaperService.GetAppliedFlagCode() ?? _appConfig.BallFlag);
            if (string.IsNullOrWhiteSpace(flag))
            {
                GlassChrome.Toast("暂无可切换的国旗壁纸", this, 2200);
                return;
            }
            _appConfig.BallFlag = flag;
            if (!string.Equals(_appConfig.BallTheme, "flag", StringComparison.OrdinalIgnoreCase))
                _appConfig.BallTheme = "flag";
            try { _config.Save(_appConfig); }
            catch { }
            try { _appearanceChanged?.Invoke(); }
            catch { }
        }

        // This check also covers the case without advancing, where BallFlag may be null or have no
        // scene.
        if (!FlagWallpaperService.HasScene(flag))
        {
            GlassChrome.Toast("当前国旗暂无风光壁纸", this, 2200);
            return;
        }

        RetainOpen(8000);
        _wallpaperBusy = true;
        // Any previous token source is cancelled and disposed before a new one is stored, so at
        // most one live source is held by the window.
        _wallpaperCts?.Cancel();
        _wallpaperCts?.Dispose();
        var cts = _wallpaperCts = new CancellationTokenSource();

        var msg = advanceCountry
            ? "正在切换到" + CountryFlags.DisplayName(flag) + "…"
            : "正在应用壁纸…";
        GlassChrome.ToastBusy(msg, this);

        try
        {
            var (ok, message) = await FlagWallpaperService.ApplyAsync(
                flag, cts.Token, null, forceRefresh).ConfigureAwait(true);
            RefreshWallpaperFlagLabel();
            StatusText.Text = ok ? "当前壁纸：" + FlagWallpaperService.GetAppliedFlagDisplayName() : message;
            // On failure an empty message is replaced by a generic failure text.
            GlassChrome.Toast(ok ? message : message.Length > 0 ? message : "壁纸切换失败", this, 2200);
        }
        catch (OperationCanceledException)
        {
            GlassChrome.Toast("已取消", this, 2200);
        }
        catch (Exception ex)
        {
            GlassChrome.Toast("壁纸失败：" + ex.Message, this, 2200);
        }
        finally
        {
            // Cleared in finally so a cancelled or failed apply never leaves the toolbar
            // permanently busy.
            _wallpaperBusy = false;
            ReclaimFocusSoon();
        }
    }

    private void OnGuideClick(object sender, RoutedEventArgs e)
    {
        // 主动查看 → 清掉「不再开机弹窗」标记
        if (_appConfig is not null && _config is not null)
        {
            // Clearing the dismissed flag and saving happens before the guide is shown with force:
            // true.
            _appConfig.DesktopFenceGuideDismissed = false;
            try { _config.Save(_appConfig); } catch { }
        }
        _closing = true;
        Close();
        FenceGuideWindow.TryShow(_config, _appConfig, force: true);
    }

    private void OnHubClick(object sender, RoutedEventArgs e)
    {
        _closing = true;
        Close();
        _openHub();
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        _closing = true;
        Close();
        _openDesktopHub();
    }

    private void OnPresetChecked(object sender, RoutedEventArgs e)
    {
        // Only a user-checked radio button with a string Tag proceeds; unchecking events and
        // programmatic checks during RefreshChrome are ignored.
        if (_syncing || sender is not RadioButton rb
            || rb.Tag is not string preset || rb.IsChecked != true) return;

        RetainOpen();
        _preset = preset;
        // The choice is stored in the layout even when no fences exist yet, so a later create uses
        // it.
        _fences.Layout.Preset = preset;

        if (!HasFences())
        {
            StatusText.Text = "已选「" + PresetLabel(preset) + "」· 点创建分区生成";
            ReclaimFocusSoon();
            return;
        }

        // The module check comes after recording the choice; if it fails the window has already
        // closed.
        if (!EnsureModule()) return;
        ApplyPresetLayout(preset, created: false);
    }

    /// <summary>
    /// Rebuilds fences from the preset and enabled groups, then hides the native desktop icons if
    /// they are visible, ignoring any failure there, and refreshes the controls so the count in the
    /// toast matches the new layout.
    /// </summary>
    private void ApplyPresetLayout(string preset, bool created)
    {
        _fences.CreateFromPreset(preset, EnabledGroups(), this);
        try
        {
            if (!DesktopNativeIcons.IsHidden())
                DesktopNativeIcons.SetHidden(true);
        }
        catch { }
        RefreshChrome();
        GlassChrome.Toast(created ? $"已创建 {_fences.FenceCount} 个分区" : "已切换为「" + PresetLabel(preset) + "」布局", this, 2200);
        ReclaimFocusSoon();
    }

    /// <summary>
    /// Any unknown preset, including "classic", is labelled as the classic layout.
    /// </summary>
    private static string PresetLabel(string preset) => preset switch
    {
        "apps" => "仅程序",
        "full" => "完整",
        "stack" => "堆叠",
        _ => "经典",
    };

    private void RetainOpen(int ms = 2800) { /* 面板常开 */ }

    /// <summary>
    /// Queued at ApplicationIdle so it runs after pending input and rendering, for example after a
    /// toast appears; it does nothing once the window is closing or hidden.
    /// </summary>
    private void ReclaimFocusSoon()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closing || !IsVisible) return;
            try { Activate(); Focus(); }
            catch { }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Changes while hidden are skipped because ShowNearCursor refreshes everything on the next
    /// show; otherwise the refresh is queued on this window's dispatcher.
    /// </summary>
    private void OnLayoutChanged()
    {
        if (!IsVisible) return;
        Dispatcher.BeginInvoke(RefreshChrome);
    }

    private void OnMenuPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e is { ChangedButton: MouseButton.Left }) RetainOpen(1200);
    }

    // ── 自定义标题栏：整条拖动 + 关闭按钮 ──────────────────────────────
    private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove throws InvalidOperationException when the left button is no longer pressed, so
        // the exception is swallowed.
        try { DragMove(); } catch { }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        _closing = true;
        Close();
    }

    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e) => UpdateRootClip();

    /// <summary>
    /// Clips the root to a rounded rectangle of radius 18 so children do not paint past the rounded
    /// corners; zero sizes before layout are skipped.
    /// </summary>
    private void UpdateRootClip()
    {
        double w = RootBorder.ActualWidth;
        double h = RootBorder.ActualHeight;
        if (w <= 0 || h <= 0) return;
        RootBorder.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), 18, 18);
    }

    private void SyncMusicBeat()
    {
        // The strip runs only while the window is visible and loaded and either the config flag or
        // the fence service's music callback is on; a null callback counts as off.
        bool on = IsVisible && IsLoaded && ((_appConfig?.MusicReactiveBars ?? false) || (_fences.IsMusicReactiveEnabled?.Invoke() ?? false));
        if (!on)
        {
            StopMusicBeat();
            return;
        }
        // Already subscribed means the strip is running, so repeated visibility or load events do
        // not add a second subscription.
        if (_musicBeatSubscribed) return;

        _footerBeat ??= new RainbowBeatStrip(FooterBeatHost);
        _footerBeat.Ensure();
        ApplyMusicBeatVisual();
        MusicBeatService.Subscribe(OnMusicLevels);
        _musicBeatSubscribed = true;
        FooterBeatHost.Opacity = 0.85;
    }

    /// <summary>
    /// Safe to call repeatedly: it unsubscribes only when subscribed, resets the strip if present
    /// and hides the host.
    /// </summary>
    private void StopMusicBeat()
    {
        if (_musicBeatSubscribed)
        {
            MusicBeatService.Unsubscribe(OnMusicLevels);
            _musicBeatSubscribed = false;
        }
        _footerBeat?.Reset();
        if (FooterBeatHost is not null)
            FooterBeatHost.Opacity = 0;
    }

    private void OnMusicLevels(float[] levels) => _footerBeat?.ApplyLevels(levels);

    protected override void OnClosed(EventArgs e)
    {
        StopMusicBeat();
        // Detaching here stops the fence service from calling back into this closed window.
        _fences.LayoutChanged -= OnLayoutChanged;
        // Cancelling a running wallpaper apply makes its await end with
        // OperationCanceledException; both calls are wrapped so closing cannot fail on an already
        // disposed source.
        try { _wallpaperCts?.Cancel(); } catch { }
        try { _wallpaperCts?.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
