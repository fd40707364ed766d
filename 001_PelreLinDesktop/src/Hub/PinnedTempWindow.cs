/*
 * Shows a topmost desktop strip of hardware temperature rows and keeps its look, position and
 * animations in step with the shared AppConfig. The constructor builds eight fixed rows, themes
 * the shell and places the window; ApplyTemps then shows or hides each row from a snapshot and
 * colors and animates its bar. While at least one row is visible, a per-frame Rendering handler
 * ticks every fan, and while the window is loaded, visible and MusicReactiveBars is on,
 * MusicBeatService levels drive bar strength and fan beat. Dragging the header writes the position
 * back into AppConfig and saves it through ConfigService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelreLin.Desktop.Native;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// Hardware temperatures strip pinned to the desktop.
/// Follows the hub theme: light or dark chrome.
/// </summary>
public partial class PinnedTempWindow : Window
{
    /// <summary>
    /// Used only to save _appConfig after position changes.
    /// </summary>
    private readonly ConfigService _config;
    /// <summary>
    /// Shared config object; read for theme, opacity, music and saved position, and written to by
    /// PersistPosition.
    /// </summary>
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Cached so the same delegate instance is later removed from CompositionTarget.Rendering.
    /// </summary>
    private EventHandler? _fanRenderHandler;
    private bool _fanSpinning;
    /// <summary>
    /// Set on Closed or on the first unpin click; it stops SyncMusicBeat from subscribing again and
    /// stops repeated unpin requests.
    /// </summary>
    private bool _closing;
    private bool _musicBeatSubscribed;
    /// <summary>
    /// Holds the fan of every row, hidden or not; OnFanRendering ticks all of them.
    /// </summary>
    private readonly List<TempDeviceFan> _fans = new();
    /// <summary>Order in which visible rows take music beat columns.</summary>
    private readonly string[] _beatRowOrder = { "mobo", "cpu", "gpu", "gpuHot", "gpuMem", "mem", "disk", "battery" };

    private static readonly Duration AnimDuration = TimeSpan.FromMilliseconds(280);

    private sealed record TempRowUi(
        DockPanel Root, TextBlock Value, ProgressBar Bar, TempDeviceFan Fan, TextBlock Label);

    /// <summary>
    /// Keyed by the row ids used in BuildRows, ApplyTemps and _beatRowOrder, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, TempRowUi> _rows = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised at most once per window; the handler is responsible for closing it.
    /// </summary>
    public event Action? UnpinRequested;

    public PinnedTempWindow(ConfigService config, AppConfig appConfig)
    {
        // Must run first: BuildRows, ApplyTheme and the opacity code use RowsHost, HeadBar, Shell
        // and UnpinBtn from the markup.
        InitializeComponent();
        _config = config;
        _appConfig = appConfig;
        BuildRows();
        ApplyTheme();
        PlaceWindow();

        // Opacity is applied again once the native window exists and again on Loaded, since it
        // also sets Topmost and calls WindowAcrylic.TryDisable on this window.
        SourceInitialized += (_, _) => ApplyShellOpacityFromConfig();
        Loaded += (_, _) =>
        {
            ApplyShellOpacityFromConfig();
            // SyncMusicBeat requires IsLoaded, so Loaded is the earliest point it can subscribe.
            SyncMusicBeat();
        };
        IsVisibleChanged += (_, _) => SyncMusicBeat();
        MouseEnter += (_, _) => UnpinBtn.Opacity = 1;
        MouseLeave += (_, _) => UnpinBtn.Opacity = 0.45;
        LocationChanged += (_, _) => MaybePersistPosition();
        // _closing is set before StopMusicBeat so no later SyncMusicBeat call can subscribe again;
        // the fan Rendering handler is detached as well.
        Closed += (_, _) =>
        {
            _closing = true;
            StopMusicBeat();
            SetFanSpinning(false);
        };

        // Matches the MouseLeave value so the button starts dimmed.
        UnpinBtn.Opacity = 0.45;
    }

    /// <summary>
    /// Can be called repeatedly, for example after MusicReactiveBars changes: it subscribes only
    /// once and unsubscribes as soon as any condition fails.
    /// </summary>
    public void SyncMusicBeat()
    {
        var shouldBeat = !_closing
                         && _appConfig.MusicReactiveBars
                         && IsVisible
                         && IsLoaded;
        if (!shouldBeat)
        {
            StopMusicBeat();
            return;
        }

        if (_musicBeatSubscribed)
        {
            return;
        }

        MusicBeatService.Subscribe(OnMusicLevels);
        _musicBeatSubscribed = true;
    }

    /// <summary>
    /// Resets every bar and fan beat even when no subscription exists, so rows never keep a stale
    /// beat.
    /// </summary>
    private void StopMusicBeat()
    {
        if (_musicBeatSubscribed)
        {
            MusicBeatService.Unsubscribe(OnMusicLevels);
            _musicBeatSubscribed = false;
        }

        foreach (var row in _rows.Values)
        {
            EnergyBarBeat.Reset(row.Bar);
            row.Fan.ApplyBeat(0);
        }
    }

    /// <summary>
    /// Only visible rows use a column, so visible rows take consecutive columns in _beatRowOrder
    /// order; with mobo hidden, cpu gets column 0. Each row passes column * 0.7 (0, 0.7, 1.4, …) as
    /// the second ApplyBeat argument.
    /// </summary>
    private void OnMusicLevels(float[] levels)
    {
        if (levels.Length == 0)
        {
            return;
        }

        int column = 0;
        foreach (var id in _beatRowOrder)
        {
            if (!_rows.TryGetValue(id, out var row) || row.Root.Visibility != Visibility.Visible)
            {
                continue;
            }

            var strength = MelodyLevel(levels, column);
            EnergyBarBeat.SetStrength(row.Bar, strength);
            row.Fan.ApplyBeat(strength, column * 0.7);
            column++;
        }
    }

    /// <summary>Blends 8-band music levels into a per-row strength; fewer bands use a simple mix.</summary>
    private static double MelodyLevel(float[] levels, int index)
    {
        if (levels.Length == 0)
        {
            return 0;
        }

        // With eight or more bands, low, lowMid and mid rotate through bands 2–5 by index: index 0
        // reads bands 2, 3, 4 and index 3 reads 5, 2, 3. The five weights add up to 1.0; air
        // blends bands 6–7 and bass blends bands 0–1. The boost step saturates at blended ≥ 0.645
        // (1 / 1.55); blended 0.4 gives 0.62, then 0.62^0.65 ≈ 0.73.
        if (levels.Length >= 8)
        {
            var low = levels[2 + (index % 4)];
            var lowMid = levels[2 + ((index + 1) % 4)];
            var mid = levels[2 + ((index + 2) % 4)];
            var air = levels[6] * 0.55 + levels[7] * 0.45;
            var bass = levels[0] * 0.35 + levels[1] * 0.65;

            var blended = Math.Clamp(
                low * 0.34 + lowMid * 0.28 + mid * 0.22 + air * 0.12 + bass * 0.04,
                0, 1);
            // Lift peaks so beats read clearly; keep quiet passages soft.
            return Math.Clamp(Math.Pow(Math.Min(1.0, blended * 1.55), 0.65), 0, 1);
        }

        // With fewer bands the index wraps; with 4 bands, index 3 mixes levels[3] * 0.7 with
        // levels[0] * 0.3, then applies exponent 0.78.
        var lowMelody = levels[index % levels.Length];
        var highMelody = levels[(index + 1) % levels.Length];
        var melody = lowMelody * 0.7 + highMelody * 0.3;
        return Math.Clamp(Math.Pow(Math.Clamp(melody, 0, 1), 0.78), 0, 1);
    }

    /// <summary>
    /// Updates every row on each call; a null reading hides its row. Margins are then recomputed,
    /// and fans spin only while at least one row is visible.
    /// </summary>
    public void ApplyTemps(HardwareTempSnapshot temps)
    {
        SetRow("mobo", "主板", temps.MotherboardCelsius);
        SetRow("cpu", "CPU", temps.CpuCelsius, aio: true);
        SetRow("gpu", "显卡", temps.GpuCelsius);
        SetRow("gpuHot", "热点", temps.GpuHotSpotCelsius);
        SetRow("gpuMem", "显存", temps.GpuMemoryCelsius);
        SetRow("mem", "内存", temps.MemoryCelsius);
        SetRow("disk", "硬盘", temps.StorageCelsius);
        SetRow("battery", "电池", temps.BatteryCelsius);
        Relayout();
        SetFanSpinning(_rows.Values.Any(r => r.Root.Visibility == Visibility.Visible));
    }

    /// <summary>Applies shell fill and header colors for the current hub theme.</summary>
    public void ApplyTheme()
    {
        ApplyShellOpacityFromConfig();
        // The comparison ignores case, and any value other than "light" gets the dark colors.
        var light = string.Equals(_appConfig.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        if (light)
        {
            UnpinBtn.Foreground = BrushOf("#64748B");
            // The header title is found by matching its literal text among the TextBlocks under
            // HeadBar.
            foreach (var txt in FindVisualChildren<TextBlock>(HeadBar))
            {
                if (txt.Text == "硬件温度")
                {
                    txt.Foreground = BrushOf("#0F172A");
                }
            }
        }
        else
        {
            UnpinBtn.Foreground = BrushOf("#A1A1AA");
            foreach (var txt in FindVisualChildren<TextBlock>(HeadBar))
            {
                if (txt.Text == "硬件温度")
                {
                    txt.Foreground = BrushOf("#F8FAFC");
                }
            }
        }
    }

    /// <summary>Background / chrome fill takes its alpha from the configured opacity; the window itself stays fully opaque.</summary>
    public void ApplyShellOpacityFromConfig()
    {
        // t maps the configured opacity onto 0–1: non-finite values become 0.85, values are
        // clamped to 0.35–1, then shifted and scaled. For example 0.85 gives t ≈ 0.769, so the
        // shell alpha is Lerp(34, 255) = 204 and the header alpha is 211.
        var t = (Math.Clamp(double.IsFinite(_appConfig.HubOpacity) ? _appConfig.HubOpacity : 0.85, 0.35, 1) - 0.35) / 0.65;

        // The window stays fully opaque; all translucency comes from the brush alphas below.
        Opacity = 1;
        Topmost = true;
        WindowAcrylic.TryDisable(this);

        var alpha = Lerp(34, 255, t);
        var headerAlpha = Lerp(64, 255, t);
        var light = string.Equals(_appConfig.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        // Base colors are tinted by the skin through TintRgb. The light theme tints its border
        // colors too, while the dark theme uses white borders with low alpha.
        var skin = HubSkinTheme.FromConfig(_appConfig);
        if (light)
        {
            var bg = HubSkinTheme.TintRgb(248, 250, 252, skin);
            var border = HubSkinTheme.TintRgb(21, 35, 66, skin);
            var headerBg = HubSkinTheme.TintRgb(255, 255, 255, skin);
            var headerBorder = HubSkinTheme.TintRgb(203, 213, 225, skin);
            Shell.Background = Argb(alpha, bg.Item1, bg.Item2, bg.Item3);
            Shell.BorderBrush = Argb(Lerp(40, 85, t), border.Item1, border.Item2, border.Item3);
            HeadBar.Background = Argb(headerAlpha, headerBg.Item1, headerBg.Item2, headerBg.Item3);
            HeadBar.BorderBrush = Argb(Lerp(40, 64, t), headerBorder.Item1, headerBorder.Item2, headerBorder.Item3);
        }
        else
        {
            var bg = HubSkinTheme.TintRgb(18, 20, 26, skin);
            var headerBg = HubSkinTheme.TintRgb(12, 14, 20, skin);
            Shell.Background = Argb(alpha, bg.Item1, bg.Item2, bg.Item3);
            Shell.BorderBrush = Argb(Lerp(48, 72, t), 255, 255, 255);
            HeadBar.Background = Argb(headerAlpha, headerBg.Item1, headerBg.Item2, headerBg.Item3);
            HeadBar.BorderBrush = Argb(Lerp(26, 48, t), 255, 255, 255);
        }
    }

    /// <summary>
    /// The byte operands promote to int, so to - from may be negative and descending ranges work; t
    /// is clamped and the result rounded.
    /// </summary>
    private static byte Lerp(byte from, byte to, double t) =>
        (byte)Math.Clamp((int)Math.Round(from + (to - from) * Math.Clamp(t, 0, 1)), 0, 255);

    private static SolidColorBrush Argb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Clears all three collections so the rows can be rebuilt from scratch; RowsHost child order
    /// follows the AddRow calls.
    /// </summary>
    private void BuildRows()
    {
        RowsHost.Children.Clear();
        _fans.Clear();
        _rows.Clear();

        AddRow("mobo", "主板");
        AddRow("cpu", "CPU", aio: true);
        AddRow("gpu", "显卡");
        AddRow("gpuHot", "热点");
        AddRow("gpuMem", "显存");
        AddRow("mem", "内存");
        AddRow("disk", "硬盘");
        AddRow("battery", "电池");
    }

    /// <summary>
    /// Each row starts collapsed and shows "--" until its first reading. In the DockPanel the left
    /// panel docks left by default, the value docks right, and the bar, added last, fills the space
    /// between them.
    /// </summary>
    private void AddRow(string id, string label, bool aio = false)
    {
        var fan = TempDeviceFan.Create(aio);
        fan.Root.Margin = new Thickness(0, 0, 5, 0);
        _fans.Add(fan);

        var head = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = BrushOf("#94A3B8"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 28,
        };

        var leftPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 48,
        };
        leftPanel.Children.Add(fan.Root);
        leftPanel.Children.Add(head);

        var value = new TextBlock
        {
            Text = "--",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf("#F8FAFC"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(value, Dock.Right);

        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Foreground = BrushOf("#34D399"),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // If the resource is missing, the cast yields null and the bar falls back to its default
        // style.
        bar.Style = TryFindResource("HubEnergyBar") as Style;

        var rowPanel = new DockPanel { Visibility = Visibility.Collapsed };
        rowPanel.Children.Add(leftPanel);
        rowPanel.Children.Add(value);
        rowPanel.Children.Add(bar);

        RowsHost.Children.Add(rowPanel);
        _rows[id] = new TempRowUi(rowPanel, value, bar, fan, head);
    }

    /// <summary>
    /// Unknown ids are ignored. The fan receives the reading, null included, before the row is
    /// hidden.
    /// </summary>
    private void SetRow(string id, string label, float? celsius, bool aio = false)
    {
        if (!_rows.TryGetValue(id, out var row))
        {
            return;
        }

        row.Label.Text = label;
        row.Fan.SetFromCelsius(celsius);

        if (celsius is not { } c)
        {
            row.Root.Visibility = Visibility.Collapsed;
            return;
        }

        row.Root.Visibility = Visibility.Visible;
        // Rounds to whole degrees, so 67.6 shows as "68°".
        row.Value.Text = $"{c:0}°";

        // The bar scale is 0–100 °C; hotter readings stay at full.
        AnimateBar(row.Bar, c);

        // The first matching arm wins: 80 gives amber and exactly 90 gives red. The text and the
        // bar share the same brush.
        var color = c switch
        {
            >= 90f => BrushOf("#EF4444"),
            >= 75f => BrushOf("#F59E0B"),
            >= 55f => BrushOf("#EAB308"),
            _ => BrushOf("#34D399"),
        };
        row.Value.Foreground = color;
        row.Bar.Foreground = color;
    }

    private void Relayout()
    {
        // The first visible row gets no top margin and each later visible row an 8 px gap, so
        // hidden rows leave no extra space.
        var visible = _rows.Values.Where(r => r.Root.Visibility == Visibility.Visible).ToList();
        for (var i = 0; i < visible.Count; i++)
        {
            visible[i].Root.Margin = i == 0 ? new Thickness(0) : new Thickness(0, 8, 0, 0);
        }
    }

    private static void AnimateBar(ProgressBar bar, double target)
    {
        // Animating from bar.Value, the current animated value, lets a new target take over
        // smoothly from an animation still in flight.
        target = Math.Clamp(target, 0, 100);
        var current = bar.Value;
        if (Math.Abs(current - target) < 0.05)
        {
            // The animation is cleared first because, with HoldEnd, it would otherwise keep
            // overriding the local Value set next.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(current, target, AnimDuration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd,
        });
    }

    private void PlaceWindow()
    {
        var wa = SystemParameters.WorkArea;
        var w = Width;

        // A saved position is clamped into the work area, keeping the window's full width and at
        // least 80 px of height on screen; Math.Max keeps the range valid when the area is smaller
        // than that. With no saved position, the window sits 24 px from the right edge and 72 px
        // below the top.
        if (_appConfig.TempsPinX is { } sx && _appConfig.TempsPinY is { } sy
            && double.IsFinite(sx) && double.IsFinite(sy))
        {
            Left = Math.Clamp(sx, wa.Left, Math.Max(wa.Left, wa.Right - w));
            Top = Math.Clamp(sy, wa.Top, Math.Max(wa.Top, wa.Bottom - 80));
        }
        else
        {
            Left = wa.Right - w - 24;
            Top = wa.Top + 72;
        }
    }

    private void OnShellSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = Shell.ActualWidth;
        var h = Shell.ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Rounded 14 px corners are recomputed on each resize; zero sizes are skipped.
        Shell.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), 14, 14);
    }

    private void OnHeadMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        // DragMove throws when the left button is no longer down, so that case is ignored; the
        // final position is saved after the drag returns.
        try { DragMove(); } catch { }
        PersistPosition();
    }

    private void OnUnpinClick(object sender, RoutedEventArgs e)
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        UnpinRequested?.Invoke();
    }

    private void MaybePersistPosition()
    {
        // LocationChanged fires repeatedly while dragging, so saves are limited to one per 400 ms.
        if ((DateTime.UtcNow - _lastPersist).TotalMilliseconds < 400) return;
        PersistPosition();
    }

    /// <summary>
    /// MinValue makes the first LocationChanged save at once.
    /// </summary>
    private DateTime _lastPersist = DateTime.MinValue;

    private void PersistPosition()
    {
        _lastPersist = DateTime.UtcNow;
        _appConfig.TempsPinX = Left;
        _appConfig.TempsPinY = Top;
        _config.Save(_appConfig);
    }

    private void SetFanSpinning(bool on)
    {
        // Returns when the state is unchanged, so the Rendering handler is never added twice.
        if (on == _fanSpinning) return;
        _fanSpinning = on;
        if (on)
        {
            _fanRenderHandler ??= OnFanRendering;
            CompositionTarget.Rendering += _fanRenderHandler;
        }
        else if (_fanRenderHandler is not null)
        {
            CompositionTarget.Rendering -= _fanRenderHandler;
        }
    }

    private void OnFanRendering(object? sender, EventArgs e)
    {
        if (!_fanSpinning) return;
        foreach (var fan in _fans)
        {
            // Advances each fan by a fixed 1/60 per Rendering callback, regardless of the actual
            // frame time.
            fan.Tick(1.0 / 60);
        }
    }

    private static SolidColorBrush BrushOf(string hex)
    {
        // Parses the hex string and returns a new frozen brush on every call.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Walks the visual tree depth-first and yields each match before that match's own descendants.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject root)
        where T : System.Windows.DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t)
            {
                yield return t;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }
}
