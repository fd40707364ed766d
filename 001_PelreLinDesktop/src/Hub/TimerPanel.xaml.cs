/*
 * Puts a WPF panel in front of a TimerEngine. Each handler for the mode radio buttons, the
 * countdown presets, the custom duration box, the buttons and the Space/L/R shortcuts changes
 * engine state first. It then calls SyncTicker and the Refresh methods, which redraw everything
 * from that state. A 16 ms DispatcherTimer runs only while the engine phase is Running; each tick
 * asks the engine whether a countdown expired, redraws the readout, and on expiry stops itself and
 * does a full refresh. The _syncingMode flag is shared between RefreshUi and OnModeChecked so that
 * programmatic radio updates are not treated as clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PelreLin.Desktop.Services;
using WpfBinding = System.Windows.Data.Binding;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// 秒表 / 倒计时面板。计时核心在 <see cref="TimerEngine"/>（可单测）；
/// 本类只负责：16ms 刷新节拍（UI 层，本体之外）、原生风格样式下的视觉、键盘快捷键。
/// </summary>
public partial class TimerPanel : UserControl
{
    /// <summary>
    /// Single source of mode, phase, elapsed time, countdown duration and laps; every Refresh
    /// method reads from it.
    /// </summary>
    private readonly TimerEngine _engine = new();

    // ── 视觉用静态画刷（编译期固定值，Freeze 掉跨线程安全）。
    //    警示红 / 进度条的 normal / 警示态，原生风格，无背景变化无动画。
    private readonly System.Windows.Media.SolidColorBrush _warnFg = Brush("#EF4444");
    private readonly System.Windows.Media.SolidColorBrush _progressNormal = Brush("#F59E0B");
    private readonly System.Windows.Media.SolidColorBrush _progressWarn = Brush("#EF4444");
    private readonly System.Windows.Media.SolidColorBrush _runningFg = Brush("#D97706");

    /// <summary>
    /// UI 刷新节拍（16ms ≈ 60fps）。<see cref="DispatcherTimer"/> 只决定"多久刷一次
    /// 显示"，与秒表数值无关 —— 秒表读数由 <see cref="TimerEngine"/> 计算，
    /// 不会因刷新节拍的抖动而偏差。倒计时阈值检测与自动停止靠这个节拍驱动。
    /// </summary>
    private readonly DispatcherTimer _tick;

    public TimerPanel()
    {
        InitializeComponent();
        // Created stopped; SyncTicker is the only place that starts or stops it afterwards.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _tick.Tick += (_, _) => OnTick();
        // Draws the initial engine state before the control is loaded.
        RefreshUi();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 让按键事件走过这支控件的 PreviewKeyDown 隧道（用于空格/L/R）。
        Focus();
        // OnUnloaded stops the ticker without touching the engine, so a control reloaded while the
        // engine is still Running resumes ticking here.
        SyncTicker();
        RefreshUi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _tick.Stop();

    // ──────────────── 模式切换 ────────────────

    /// <summary>RadioButton Checked 统一入口；<see cref="_syncingMode"/> 用于程序化改 IsChecked 时不触发回环。</summary>
    private bool _syncingMode;

    private void OnModeChecked(object sender, RoutedEventArgs e)
    {
        // Set by RefreshUi while it writes IsChecked, so those writes do not feed back into
        // SetMode.
        if (_syncingMode) return;
        if (sender is not RadioButton { Tag: string tag }) return;

        // Any tag other than "countdown" selects the stopwatch.
        var next = tag == "countdown" ? TimerMode.Countdown : TimerMode.Stopwatch;
        _engine.SetMode(next);

        // 倒计时模式切入时，先按当前输入框的文本对齐一次时长（用户已输入自定义值就不被预设盖掉）。
        if (next == TimerMode.Countdown) ApplyCustomOrPresetDuration();

        // Brings the radio states, setup area and buttons in line with the engine's new mode.
        RefreshUi();
        Focus();
    }

    // ──────────────── 倒计时预设 ────────────────

    private void OnPresetClick(object sender, RoutedEventArgs e)
    {
        // Preset tags hold milliseconds as text; a tag that does not parse as a long is ignored.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: string tag } button) return;
        if (!long.TryParse(tag, out var ms)) return;
        SelectPreset(ms);
        // SelectPreset matches buttons by comparing their tag with ms.ToString(), so a tag spelled
        // differently, with leading zeros for example, would stay unchecked; this keeps the
        // clicked button checked regardless.
        button.IsChecked = true;

        // 写进 engine.CountdownDuration 并同步输入框，让后续 ApplyCustomOrPresetDuration 不会被输入框旧值覆盖。
        _engine.CountdownDuration = TimeSpan.FromMilliseconds(ms);
        // Example: a tag of "60000" sets a one-minute duration, and the box shows it in
        // TimerEngine.Format form.
        CustomInput.Text = TimerEngine.Format(_engine.CountdownDuration);
        // In any other phase the display is not redrawn here.
        if (_engine.Phase is TimerPhase.Idle or TimerPhase.Done) RefreshUi();
    }

    /// <summary>
    /// 自定义输入框：失焦和按 Enter 时尝试解析，成功则写入 <see cref="TimerEngine.CountdownDuration"/>，
    /// 同时清掉预设高亮；不成功把文本原封回写（不弹窗，不打扰专注）。
    /// </summary>
    private void OnCustomInputCommit(object sender, RoutedEventArgs e) => CommitCustomInput();

    private void OnCustomInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitCustomInput();
            e.Handled = true;
        }
    }

    private void CommitCustomInput()
    {
        // Unparsable text and zero or negative durations are rejected by rewriting the box with
        // the current duration; typing "abc" simply restores the previous value.
        if (!TimerEngine.TryParseDuration(CustomInput.Text, out var d) || d <= TimeSpan.Zero)
        {
            // 反馈就是文本回滚，不弹窗。
            CustomInput.Text = TimerEngine.Format(_engine.CountdownDuration);
            return;
        }
        // The accepted value is written back through Format, and preset highlights are cleared
        // because the duration is now custom.
        _engine.CountdownDuration = d;
        CustomInput.Text = TimerEngine.Format(d);
        ClearPresetChecks();
        if (_engine.Phase is TimerPhase.Idle or TimerPhase.Done) RefreshUi();
    }

    /// <summary>把输入框里的值推到 engine.CountdownDuration（开始时调一次，复用同一逻辑）。</summary>
    private void ApplyCustomOrPresetDuration()
    {
        // Invalid or non-positive text leaves the current duration unchanged, and unlike
        // CommitCustomInput the box is not rewritten.
        if (TimerEngine.TryParseDuration(CustomInput.Text, out var d) && d > TimeSpan.Zero) _engine.CountdownDuration = d;
    }

    // ──────────────── 主按钮 / 计次 / 全复位 ────────────────

    private void OnMainClick(object sender, RoutedEventArgs e)
    {
        // 倒计时从 Idle 起第一次开始前把输入框同步进去（用户不必逐键同步）。
        if (_engine.Mode == TimerMode.Countdown && _engine.Phase is TimerPhase.Idle or TimerPhase.Done)
            ApplyCustomOrPresetDuration();

        // StartOrToggle decides the phase change; SyncTicker then starts or stops the 16 ms timer
        // to match, and RefreshUi redraws. Focus pulls keyboard focus back from the clicked button
        // so Space, L and R keep working.
        _engine.StartOrToggle();
        SyncTicker();
        RefreshUi();
        Focus();
    }

    private void OnLapClick(object sender, RoutedEventArgs e)
    {
        // Redraws only when the engine accepted the lap; RefreshButtons runs so the reset button
        // can enable once a lap exists.
        if (_engine.TryLap())
        {
            RefreshLaps();
            RefreshButtons();
        }
        Focus();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // SyncTicker after Reset stops the timer if the engine is no longer Running.
        _engine.Reset();
        SyncTicker();
        RefreshUi();
        Focus();
    }

    /// <summary>空格 = 主按钮、L = 计次、R = 全复位；焦点在输入框时不截键。</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into any TextBox, such as the custom duration box, pass through, so Space, L
        // and R remain usable as text there.
        if (e.OriginalSource is System.Windows.Controls.TextBox) return;
        switch (e.Key)
        {
            case Key.Space:
                // The key event serves as the RoutedEventArgs these click handlers take; Handled
                // keeps the key from also reaching the focused control.
                OnMainClick(sender, e);
                e.Handled = true;
                break;
            case Key.L:
                OnLapClick(sender, e);
                e.Handled = true;
                break;
            case Key.R:
                OnResetClick(sender, e);
                e.Handled = true;
                break;
        }
    }

    // ──────────────── 节拍 & 刷新 ────────────────

    private void OnTick()
    {
        // Runs every 16 ms while ticking; Tick returns true when a countdown has just reached its
        // end.
        var expired = _engine.Tick(); // 倒计时到点
        RefreshDisplay();
        RefreshButtons();
        if (expired)
        {
            // On expiry SyncTicker stops the timer if the phase is no longer Running, and
            // RefreshUi updates the setup and progress visibility, which the per-tick refresh does
            // not touch.
            SyncTicker();
            RefreshUi();
        }
    }

    private void SyncTicker()
    {
        if (_engine.Phase == TimerPhase.Running) _tick.Start(); else _tick.Stop();
    }

    private void RefreshUi()
    {
        // Writing IsChecked raises Checked; the flag makes OnModeChecked return early for these
        // writes.
        _syncingMode = true;
        ModeStopwatch.IsChecked = _engine.Mode == TimerMode.Stopwatch;
        ModeCountdown.IsChecked = _engine.Mode == TimerMode.Countdown;
        _syncingMode = false;

        // 倒计时预置区仅在 Idle / Done 显示（运行 / 暂停中折叠，界面聚焦读数）。
        CountdownSetup.Visibility = _engine.Mode == TimerMode.Countdown &&
                                    _engine.Phase is TimerPhase.Idle or TimerPhase.Done
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The progress bar appears once a countdown has left Idle, so at Done it shows together
        // with the setup area.
        ProgressWrap.Visibility = _engine.Mode == TimerMode.Countdown && _engine.Phase != TimerPhase.Idle
            ? Visibility.Visible
            : Visibility.Collapsed;

        // 主按钮 / 计次按钮的可见性与列宽分布。
        var sw = _engine.Mode == TimerMode.Stopwatch;
        LapButton.Visibility = sw ? Visibility.Visible : Visibility.Collapsed;
        // In countdown mode the lap column collapses to zero width and the main button starts at
        // column 0 and spans two columns; the reset button stays in column 2 in both modes.
        LapCol.Width = sw ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(MainButton, sw ? 1 : 0);
        Grid.SetColumnSpan(MainButton, sw ? 1 : 2);
        Grid.SetColumn(ResetButton, sw ? 2 : 2);

        RefreshDisplay();
        RefreshButtons();
        RefreshLaps();
    }

    private void RefreshDisplay()
    {
        // Readout and status come straight from engine properties, so timer jitter only delays a
        // redraw and does not change the value.
        DisplayText.Text = TimerEngine.Format(_engine.DisplayedElapsed);
        StatusText.Text = _engine.StatusText;

        // Urgent colouring takes precedence over the running colour; the other branches return to
        // theme resource brushes.
        if (_engine.IsUrgent)
        {
            DisplayText.Foreground = _warnFg;
            StatusText.Foreground = _warnFg;
        }
        else if (_engine.Phase == TimerPhase.Running)
        {
            // SetResourceReference replaces a directly assigned brush and follows later theme
            // changes.
            DisplayText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubFgStrong");
            StatusText.Foreground = _runningFg;
        }
        else
        {
            DisplayText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubFgStrong");
            StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubFgMuted");
        }

        // 进度条宽度按容器当前 ActualWidth 即时算。
        if (ProgressWrap.Visibility == Visibility.Visible)
        {
            // Example: a 300 px wide container with CountdownProgress 0.25 gives a 75 px fill.
            var total = ProgressWrap.ActualWidth;
            if (total <= 0) total = 220; // 第一次 layout 前 ActualWidth 还没定，给个保守默认值
            ProgressFill.Width = total * _engine.CountdownProgress;
            ProgressFill.Background = _engine.IsUrgent ? _progressWarn : _progressNormal;
        }
    }

    private void RefreshButtons()
    {
        MainButton.Content = _engine.MainButtonText;
        // Reset is enabled whenever the engine has left Idle or any lap has been recorded; laps
        // can be taken only in stopwatch mode while Running.
        var canReset = _engine.Phase != TimerPhase.Idle;
        ResetButton.IsEnabled = canReset || _engine.Laps.Count > 0;
        LapButton.IsEnabled = _engine.Mode == TimerMode.Stopwatch && _engine.Phase == TimerPhase.Running;
    }

    private void RefreshLaps()
    {
        // All rows are rebuilt on each call, so the list mirrors the engine's Laps collection in
        // its order.
        LapsHost.Children.Clear();
        if (_engine.Laps.Count == 0)
        {
            LapsEmpty.Visibility = Visibility.Visible;
            return;
        }
        LapsEmpty.Visibility = Visibility.Collapsed;

        // 按 engine 给出的顺序渲染；最快一圈加标记。
        foreach (var lap in _engine.Laps)
        {
            // Layout: the index is docked left, the optional best tag and then the split are
            // docked right so the tag ends up outermost, and the total, added last, fills the
            // remaining space.
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

            var idx = ThemedText($"#{lap.Index}", size: 11, brushKey: "HubHintFg");
            idx.Width = 28;
            idx.TextAlignment = TextAlignment.Center;
            DockPanel.SetDock(idx, Dock.Left);
            row.Children.Add(idx);

            // 最快标记和分段固定在右侧（间隔 / 总计之间），避免视线横跨。
            if (lap.IsBest)
            {
                var tag = new TextBlock
                {
                    Text = "最快",
                    Foreground = Brush("#16A34A"),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(tag, Dock.Right);
                row.Children.Add(tag);
            }
            // The split gets a "+" prefix and a fixed 96 px column so that rows line up.
            var split = ThemedText("+" + TimerEngine.Format(lap.Split), size: 10, brushKey: "HubFgMuted");
            split.Width = 96;
            split.TextAlignment = TextAlignment.Center;
            split.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
            DockPanel.SetDock(split, Dock.Right);
            row.Children.Add(split);

            var total = ThemedText(TimerEngine.Format(lap.Total), size: 12, brushKey: "HubFgStrong");
            total.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
            row.Children.Add(total);

            LapsHost.Children.Add(row);
        }
    }

    /// <summary>计次行里的纯文案 TextBlock，前景色绑到给定资源键，跟随主题实时切换。</summary>
    private static TextBlock ThemedText(string text, double size, string brushKey)
    {
        // Font size and alignment are fixed here; the foreground is a resource reference to
        // brushKey, so it follows theme changes after creation.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
        return tb;
    }

    // ──────────────── 预设 & 视觉辅助 ────────────────

    private void SelectPreset(long ms)
    {
        // Checks only the preset whose tag text equals ms.ToString(); buttons without a string tag
        // end up unchecked.
        foreach (var tb in new[] { Preset5m, Preset1m, Preset15s, Preset5s })
        {
            var tag = tb.Tag as string;
            tb.IsChecked = tag != null && tag == ms.ToString();
        }
    }

    private void ClearPresetChecks()
    {
        // Called when a custom duration is committed, so no preset appears selected.
        foreach (var tb in new[] { Preset5m, Preset1m, Preset15s, Preset5s })
            tb.IsChecked = false;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        // BrushConverter parses the hex text; the cast assumes a solid colour brush, which a hex
        // colour string yields.
        var b = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush immutable, so it can be shared across elements and threads.
        b.Freeze();
        return b;
    }
}
