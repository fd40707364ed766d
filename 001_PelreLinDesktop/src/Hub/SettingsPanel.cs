/*
 * A WPF settings panel that mirrors an AppConfig into check boxes, two sliders and an
 * electricity-rate text box, and writes user edits back into that same object. Attach must run
 * first: until it does, the config fields are null and every change handler returns without doing
 * anything. Most edits save the whole config through ConfigService and then raise ConfigChanged.
 * The autostart box saves and calls AutostartService without raising ConfigChanged. The Show and
 * Hide orb buttons only raise their events.
 */
using System.Windows;
using System.Windows.Controls;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

public partial class SettingsPanel : UserControl
{
    private LoggingService? _log;
    private ConfigService? _config;
    private AppConfig? _appConfig;
    /// <summary>
    /// True while Attach fills the controls, because setting IsChecked or a slider Value raises the
    /// change handlers, which would otherwise save a half-loaded config.
    /// </summary>
    private bool _suppress;

    public event Action? ShowOrbRequested;
    public event Action? HideOrbRequested;
    public event Action? ConfigChanged;

    public SettingsPanel()
    {
        InitializeComponent();
    }

    public void Attach(
        LoggingService log,
        ConfigService config,
        AppConfig appConfig,
        UpdateCheckService updates,
        CrashLogService crashes)
    {
        _log = log;
        _config = config;
        _appConfig = appConfig;
        _suppress = true;

        // Shown as checked if either the config or AutostartService says autostart is on, so it
        // can appear checked while StartWithWindows is still false; the config is only updated
        // when the user toggles the box.
        StartWithWindowsCheck.IsChecked = appConfig.StartWithWindows || AutostartService.IsEnabled();
        NetTailCheck.IsChecked = appConfig.NetTailEnabled;
        HotkeyCheck.IsChecked = appConfig.HotkeyEnabled;
        ReleaseOnClickCheck.IsChecked = appConfig.ReleaseOnClick;
        ReleaseOnDoubleClickCheck.IsChecked = appConfig.ReleaseOnDoubleClick;
        ReleaseOnLongPressCheck.IsChecked = appConfig.ReleaseOnLongPress;
        DeepReleaseCheck.IsChecked = appConfig.DeepReleaseEnabled;
        SpeedIncludeUploadCheck.IsChecked = appConfig.SpeedIncludeUpload;
        HideOnFullscreenCheck.IsChecked = appConfig.HideOnFullscreen;
        MousePassthroughCheck.IsChecked = appConfig.MousePassthrough;
        ShowPowerCostCheck.IsChecked = appConfig.ShowPowerCost;
        MusicReactiveBarsCheck.IsChecked = appConfig.MusicReactiveBars;

        // Clamped before assignment so the label matches the slider, which coerces to its 0.5–2
        // range anyway; e.g. 1.25 shows "125%".
        var heightScale = MusicBeatVisual.ClampHeightScale(appConfig.MusicBeatHeightScale);
        MusicBeatHeightSlider.Value = heightScale;
        MusicBeatHeightValue.Text = $"{heightScale * 100:0}%";

        var sensitivity = MusicBeatVisual.ClampSensitivity(appConfig.MusicBeatSensitivity);
        MusicBeatSensitivitySlider.Value = sensitivity;
        MusicBeatSensitivityValue.Text = $"{sensitivity * 100:0}%";

        ElectricityRateBox.Text = appConfig.ElectricityYuanPerKwh.ToString("0.##");
        _suppress = false;
    }

    private void OnShowOrb(object sender, RoutedEventArgs e) => ShowOrbRequested?.Invoke();
    private void OnHideOrb(object sender, RoutedEventArgs e) => HideOrbRequested?.Invoke();

    /// <summary>
    /// One handler serves every plain check box: it copies all their states, not just the sender's,
    /// so the order of toggles doesn't matter.
    /// </summary>
    private void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_suppress || _appConfig is null || _config is null)
            return;

        _appConfig.NetTailEnabled = NetTailCheck.IsChecked == true;
        _appConfig.HotkeyEnabled = HotkeyCheck.IsChecked == true;
        _appConfig.ReleaseOnClick = ReleaseOnClickCheck.IsChecked == true;
        _appConfig.ReleaseOnDoubleClick = ReleaseOnDoubleClickCheck.IsChecked == true;
        _appConfig.ReleaseOnLongPress = ReleaseOnLongPressCheck.IsChecked == true;
        _appConfig.DeepReleaseEnabled = DeepReleaseCheck.IsChecked == true;
        _appConfig.SpeedIncludeUpload = SpeedIncludeUploadCheck.IsChecked == true;
        _appConfig.HideOnFullscreen = HideOnFullscreenCheck.IsChecked == true;
        _appConfig.MousePassthrough = MousePassthroughCheck.IsChecked == true;
        _appConfig.ShowPowerCost = ShowPowerCostCheck.IsChecked == true;
        _appConfig.MusicReactiveBars = MusicReactiveBarsCheck.IsChecked == true;
        // Passes save: false so a rate typed but not yet committed is folded into the single Save
        // below, rather than saved twice; an invalid entry is reverted to the stored rate here.
        TryApplyElectricityRate(save: false);
        _config.Save(_appConfig);
        ConfigChanged?.Invoke();
        _log?.Info(
            $"Settings netTail={_appConfig.NetTailEnabled} hotkey={_appConfig.HotkeyEnabled} " +
            $"releaseClick={_appConfig.ReleaseOnClick} releaseDbl={_appConfig.ReleaseOnDoubleClick} " +
            $"releaseLong={_appConfig.ReleaseOnLongPress} deep={_appConfig.DeepReleaseEnabled} " +
            $"passthrough={_appConfig.MousePassthrough} hideFs={_appConfig.HideOnFullscreen} " +
            $"power={_appConfig.ShowPowerCost} musicBars={_appConfig.MusicReactiveBars} " +
            $"musicH={_appConfig.MusicBeatHeightScale:0.##} musicS={_appConfig.MusicBeatSensitivity:0.##} " +
            $"rate={_appConfig.ElectricityYuanPerKwh:0.##}");
    }

    private void OnElectricityRateChanged(object sender, RoutedEventArgs e) =>
        TryApplyElectricityRate(save: true);

    /// <summary>
    /// Enter commits the rate at once, and marking the key handled keeps it from being processed
    /// further by other handlers.
    /// </summary>
    private void OnElectricityRateKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            TryApplyElectricityRate(save: true);
            e.Handled = true;
        }
    }

    private void OnMusicBeatHeightSliderChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppress || _appConfig is null || _config is null)
            return;

        // Clamped again even though the slider has its own range, so the stored value and the
        // "NN%" label always come from the same number.
        var scale = MusicBeatVisual.ClampHeightScale(e.NewValue);
        MusicBeatHeightValue.Text = $"{scale * 100:0}%";
        _appConfig.MusicBeatHeightScale = scale;
        _config.Save(_appConfig);
        ConfigChanged?.Invoke();
    }

    private void OnMusicBeatSensitivitySliderChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppress || _appConfig is null || _config is null)
            return;

        var sensitivity = MusicBeatVisual.ClampSensitivity(e.NewValue);
        MusicBeatSensitivityValue.Text = $"{sensitivity * 100:0}%";
        _appConfig.MusicBeatSensitivity = sensitivity;
        _config.Save(_appConfig);
        ConfigChanged?.Invoke();
    }

    /// <summary>
    /// Parses with the current culture, as "0.##" formatting does, so the text written back can be
    /// read again.
    /// </summary>
    private void TryApplyElectricityRate(bool save)
    {
        if (_suppress || _appConfig is null || _config is null)
            return;

        // TryParse accepts strings such as "NaN" or "Infinity", so the IsFinite test is needed; on
        // any rejection the box is reset to the stored rate and nothing is saved.
        if (!double.TryParse(
                ElectricityRateBox.Text?.Trim(),
                out var rate) || !double.IsFinite(rate))
        {
            ElectricityRateBox.Text = _appConfig.ElectricityYuanPerKwh.ToString("0.##");
            return;
        }

        // Out-of-range input is pulled to the nearest limit rather than rejected, e.g. 25 becomes
        // 20 and 0 becomes 0.01; the box is rewritten so 1.234 shows as "1.23" while 1.234 is kept
        // in the config.
        rate = Math.Clamp(rate, 0.01, 20);
        _appConfig.ElectricityYuanPerKwh = rate;
        ElectricityRateBox.Text = rate.ToString("0.##");
        if (save)
        {
            _config.Save(_appConfig);
            ConfigChanged?.Invoke();
        }
    }

    private void OnAutostartChanged(object sender, RoutedEventArgs e)
    {
        if (_suppress || _appConfig is null || _config is null)
            return;

        var on = StartWithWindowsCheck.IsChecked == true;
        _appConfig.StartWithWindows = on;
        _config.Save(_appConfig);

        // Environment.ProcessPath can be null, so the path falls back to the executable name under
        // the app's base directory.
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PelreLin.Desktop.exe");
        AutostartService.Apply(on, exe);
        _log?.Info($"Autostart={(on ? "on" : "off")}");
    }
}
