/*
 * Shows one desktop fence as a WPF window that mirrors a FenceRectModel: its position, size,
 * title, pin and collapse state, and its item paths, which appear as icon buttons for the paths
 * that exist. Geometry and state changes are written back into that same model instance, and then
 * the onChanged callback is invoked. Membership edits, renames and deletions go through
 * FenceService, which is handed this window. The add and remove helpers change the model directly
 * and then rebuild the icons. A single case-insensitive set of selected paths is shared by
 * Ctrl+click, marquee dragging, filtering, context menus, keyboard removal and dragging icons out.
 * Theme, glass opacity and music-beat visuals are reapplied to the existing controls without
 * rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelreLin.Desktop.Hub;
using PelreLin.Desktop.Native;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Fences;

public partial class FenceWindow : Window
{
    /// <summary>
    /// Exposes the instance passed to the constructor; every setter in this window mutates it in
    /// place, so the caller sees the changes.
    /// </summary>
    public FenceRectModel Model => _model;
    private readonly FenceRectModel _model;
    private readonly FenceService _service;
    private readonly Action<FenceWindow> _onChanged;
    private readonly Action<FenceWindow> _onClosed;
    /// <summary>
    /// Glass opacity before any ApplyOpacity call; ApplyAcrylic reapplies whatever value is stored
    /// here.
    /// </summary>
    private double _opacity = 0.35;
    private bool _collapsed;
    /// <summary>
    /// Height to restore when expanding. PersistGeometry updates it only while expanded, and
    /// ApplyCollapsed updates it only when the height is above 80.
    /// </summary>
    private double _expandedHeight;
    /// <summary>
    /// Bumped by every rebuild. An older async rebuild that sees a newer value stops adding
    /// buttons, so two overlapping rebuilds never mix their icons.
    /// </summary>
    private int _rebuildEpoch;
    private Point? _iconDragOrigin;
    /// <summary>
    /// Set once a press has moved past the drag threshold, so the Click that the button raises
    /// after the drag is swallowed once instead of opening the item.
    /// </summary>
    private bool _iconDidDrag;
    /// <summary>
    /// Path being dragged out of this window. OnBodyDrop uses it to ignore the same item when it is
    /// dropped back onto this fence.
    /// </summary>
    private string? _draggingPath;
    /// <summary>
    /// Compared case-insensitively against each icon button's Tag path, matching how ItemPaths are
    /// compared elsewhere in this class.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new(StringComparer.OrdinalIgnoreCase);
    private FenceIconMenuWindow? _iconMenu;
    private FenceChromeMenuWindow? _chromeMenu;
    private TextBox? _titleEdit;
    private int _totalIconCount;
    /// <summary>
    /// Records whether search is "open", which is separate from FilterBar visibility. The bar is
    /// hidden while the fence is collapsed but stays open with its query.
    /// </summary>
    private bool _filterOpen;
    private string _filterQuery = "";
    private bool _marqueeActive;
    private Point _marqueeOrigin;
    private bool _marqueeAdditive;
    /// <summary>
    /// Selection at the start of a marquee: a copy of the current set when Ctrl is held, otherwise
    /// empty. Each hit test rebuilds the selection as this baseline plus the icons under the
    /// marquee.
    /// </summary>
    private HashSet<string>? _marqueeBaseline;
    private bool _musicBeatSubscribed;
    private RainbowBeatStrip? _footerBeat;
    private HubSkinTheme.Skin _skin = HubSkinTheme.Resolve(null);
    /// <summary>
    /// The defaults use the same alpha bytes, 0x3A for the fill and 0xAA for the border, that
    /// ApplyTheme applies to the skin accent.
    /// </summary>
    private SolidColorBrush _selectBg = FreezeBrush("#3A38BDF8");
    private SolidColorBrush _selectBorder = FreezeBrush("#AA38BDF8");
    private bool _lightTheme;

    /// <summary>
    /// Shared frozen geometries: the down chevron marks an expanded fence and the right chevron a
    /// collapsed one.
    /// </summary>
    private static readonly Geometry ChevronDown = Geometry.Parse("M3,5 L8,10 L13,5");
    private static readonly Geometry ChevronRight = Geometry.Parse("M5,3 L10,8 L5,13");

    /// <summary>
    /// 搜索框光标 / 搜索按钮高亮所用的主题色。
    /// Light 下直接用主题色；Dark 下用提亮后的主题色。
    /// </summary>
    private string SoftAccentHex()
    {
        if (_lightTheme) return HubSkinTheme.AccentHex(_skin);
        return SoftenAccent(_skin);
    }

    /// <summary>
    /// Returns "#RRGGBB" and drops the accent's alpha. Example: a channel of 100 becomes 100 + 155
    /// × 0.35 = 154.25, which the byte cast truncates to 154 (hex 9A). A channel of 255 stays 255.
    /// </summary>
    private static string SoftenAccent(HubSkinTheme.Skin skin)
    {
        // 把主题色每个通道向白色提亮 35%，保留色相、更柔和。
        static byte Lift(byte v) => (byte)Math.Clamp(v + (255 - v) * 0.35, 0, 255);
        var c = skin.Accent;
        return $"#{Lift(c.R):X2}{Lift(c.G):X2}{Lift(c.B):X2}";
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared by any number of controls. BrushOf below does
    /// the same work and creates a new brush on each call.
    /// </summary>
    private static SolidColorBrush FreezeBrush(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    public FenceWindow(FenceRectModel model, FenceService service, Action<FenceWindow> onChanged, Action<FenceWindow> onClosed)
    {
        // Must run first so that the named XAML elements used below exist.
        InitializeComponent();
        _model = model;
        _service = service;
        _onChanged = onChanged;
        _onClosed = onClosed;
        Title = "PelreLin · " + model.Title;
        Left = model.X;
        Top = model.Y;
        // Enforces minimum sizes: a stored 150 × 40 opens as 200 × 72. The remembered expanded
        // height starts from the clamped value.
        Width = Math.Max(200, model.Width);
        Height = Math.Max(72, model.Height);
        _expandedHeight = Height;
        IsVisibleChanged += (_, _) => SyncMusicBeat();
        Closed += (_, _) => StopMusicBeat();
        // Only the flag is read here. The collapsed layout is applied in OnLoaded, after the
        // template and the named parts are ready.
        _collapsed = model.Collapsed;

        TitleText.Text = model.Title;
        // ParseGroup returns a nullable group, so an unrecognised Kind falls back to the accent of
        // DesktopItemKind.Other.
        ApplyAccent(DesktopScanner.KindAccent(FenceLayoutEngine.ParseGroup(model.Kind).GetValueOrDefault(DesktopItemKind.Other)));
        SyncPinChrome();

        // Pinning is attempted once the native handle exists and again on Loaded. Dragging, pin
        // toggling and showing the window repeat it later.
        SourceInitialized += (_, _) =>
        {
            ApplyAcrylic();
            DesktopLayer.TryPinFence(this);
        };
        Loaded += OnLoaded;
        // Chrome is fully opaque under the mouse. Otherwise it is 0.7 when pinned and 0.45 when
        // free, the same values SyncPinChrome uses.
        MouseEnter += (_, _) => ChromeHost.Opacity = 1;
        MouseLeave += (_, _) => ChromeHost.Opacity = _model.Pinned ? 0.7 : 0.45;
        // Moves and resizes are saved only while the fence is unpinned. The Left, Top, Width and
        // Height assignments above don't write back, because PersistGeometry returns until the
        // window is loaded.
        LocationChanged += (_, _) => { if (!_model.Pinned) PersistGeometry(); };
        SizeChanged += (_, _) => { if (!_model.Pinned) PersistGeometry(); };
        Closing += OnClosing;
    }

    /// <summary>
    /// The accent colours only the header dot. The root border is forced to zero thickness and a
    /// transparent brush.
    /// </summary>
    private void ApplyAccent(string accent)
    {
        AccentDot.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString(accent)!;
        RootBorder.BorderThickness = new Thickness(0);
        RootBorder.BorderBrush = Brushes.Transparent;
    }

    private void ApplyAcrylic() => ApplyOpacity(_opacity);

    public void ApplyOpacity(double opacity)
    {
        // A non-finite value (NaN or infinity) becomes 0.85, and the result is clamped to [0, 1]:
        // 1.4 becomes 1 and -0.2 becomes 0.
        _opacity = Math.Clamp(double.IsFinite(opacity) ? opacity : 0.85, 0, 1);
        ApplyChromeColors();
    }

    /// <summary>增量重绘：只刷 RootBorder/HeadBar 的 Background/BorderBrush，不重建控件树、不改模型。</summary>
    public void ApplyTheme(bool light, HubSkinTheme.Skin? skin = null)
    {
        _lightTheme = light;
        // A null skin keeps the current skin. Either way, the selection brushes are rebuilt from
        // the accent with alpha 0x3A (fill) and 0xAA (border).
        if (skin is { } s) _skin = s;
        _selectBg = FreezeBrush(HubSkinTheme.AccentArgb(_skin, 0x3A));
        _selectBorder = FreezeBrush(HubSkinTheme.AccentArgb(_skin, 0xAA));
        ApplyChromeColors();
        ApplyForegroundTheme();
    }

    public void ApplyTheme(bool light, string hubSkinId) => ApplyTheme(light, HubSkinTheme.Resolve(hubSkinId));

    private void ApplyChromeColors()
    {
        // Maps the stored opacity to the factor t used for every glass brush below. Example for
        // the sheens with dark theme and t = 1: top = 0.55 + 0.45 = 1.0, diagonal = 0.35 × (1 −
        // 0.35) = 0.2275.
        double t = FenceGlassOpacity.ToT(_opacity);
        if (SheenTop != null)
        {
            SheenTop.Opacity = t <= 0.01 ? 0 : Math.Clamp((_lightTheme ? 0.35 : 0.55) + 0.45 * t, 0, 1);
        }
        if (SheenDiag != null)
        {
            SheenDiag.Opacity = t <= 0.01 ? 0 : (_lightTheme ? 0.22 : 0.35) * (1.0 - t * 0.35);
        }

        FenceGlassOpacity.ApplyShell(this, t);

        // At near-zero glass (t ≤ 0.01), both sheens are already off and the header and body
        // become fully transparent. The return skips building the fills.
        if (t <= 0.01)
        {
            HeadBar.Background = Brushes.Transparent;
            HeadBar.BorderBrush = Brushes.Transparent;
            RootBorder.Background = Brushes.Transparent;
            return;
        }

        HeadBar.Background = FenceGlassOpacity.HeadFill(t, _lightTheme, _skin);
        HeadBar.BorderBrush = FenceGlassOpacity.HeadBorder(t, _lightTheme, _skin);
        RootBorder.Background = FenceGlassOpacity.BodyFill(t, _lightTheme, _skin);
    }

    /// <summary>
    /// Pushes theme text colours to the title, counter, filter box and an open rename box, then
    /// repaints pin and search chrome and every icon label.
    /// </summary>
    private void ApplyForegroundTheme()
    {
        TitleText.Foreground = BrushOf(_lightTheme ? "#0F172A" : "#F5F7FA");
        CountText.Foreground = BrushOf(_lightTheme ? "#64748B" : "#B0B8C4");
        if (FilterPlaceholder != null) FilterPlaceholder.Foreground = BrushOf(_lightTheme ? "#94A3B8" : "#7A8494");
        if (FilterBox != null)
        {
            FilterBox.Foreground = BrushOf(_lightTheme ? "#0F172A" : "#F0F4F8");
            FilterBox.CaretBrush = BrushOf(SoftAccentHex());
        }
        SyncPinChrome();
        SyncSearchChrome();
        RefreshIconLabelColors();
        if (_titleEdit != null)
        {
            _titleEdit.Foreground = BrushOf(_lightTheme ? "#0F172A" : "#F5F7FA");
            _titleEdit.Background = BrushOf(_lightTheme ? "#66FFFFFF" : "#33FFFFFF");
            _titleEdit.CaretBrush = BrushOf(_lightTheme ? "#0F172A" : "#FFFFFF");
        }
    }

    /// <summary>
    /// Relies on the layout MakeIconButton builds (Button → StackPanel → Image + TextBlock). The
    /// label colours here must match the ones set there.
    /// </summary>
    private void RefreshIconLabelColors()
    {
        var fg = BrushOf(_lightTheme ? "#1E293B" : "#F0F4F8");
        foreach (var child in IconHost.Children)
        {
            if (child is not Button b) continue;
            if (b.Content is StackPanel sp)
            {
                foreach (var c in sp.Children)
                    if (c is TextBlock tb) tb.Foreground = fg;
            }
        }
    }

    private static SolidColorBrush BrushOf(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Keeps the rounded 18-pixel clip in step with the root's actual size.
    /// </summary>
    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e) => UpdateRootClip();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Collapse state is applied before the first rebuild. The icon load starts as a
        // fire-and-forget task with the spinner shown.
        ApplyAcrylic();
        DesktopLayer.TryPinFence(this);
        ApplyCollapsed(animate: false);
        SyncPinChrome();
        UpdateRootClip();
        SyncMusicBeat();
        _ = RebuildIconsAsync(showLoading: true);
    }

    /// <summary>开启「音频律动图标」且当前分区可见时订阅；否则退订并隐藏 beat 区。</summary>
    public void SyncMusicBeat()
    {
        // All four conditions must hold. A null IsMusicReactiveEnabled delegate counts as
        // disabled, and a collapsed or hidden fence unsubscribes.
        bool want = IsVisible && IsLoaded && !_collapsed && (_service.IsMusicReactiveEnabled?.Invoke() ?? false);
        if (!want)
        {
            StopMusicBeat();
            return;
        }
        // Keeps repeated calls from subscribing the same handler twice.
        if (_musicBeatSubscribed) return;

        // The strip is created lazily on the first subscription and reused after later stops.
        _footerBeat ??= new RainbowBeatStrip(FooterBeatHost);
        ApplyMusicBeatVisual();
        _footerBeat.Ensure();
        MusicBeatService.Subscribe(OnMusicLevels);
        _musicBeatSubscribed = true;
        FooterBeatHost.Opacity = 0.85;
    }

    public void ApplyMusicBeatVisual()
    {
        // The config may be null when no GetAppConfig delegate is set; it is passed through as-is
        // to both visual helpers.
        var cfg = _service.GetAppConfig?.Invoke();
        MusicBeatVisual.ApplyHostHeight(FooterBeatHost, MusicBeatVisual.FenceBaseHeight, cfg);
        MusicBeatVisual.ApplyStrip(_footerBeat, cfg);
    }

    /// <summary>
    /// Can be called any number of times. It also restores the header dot, which OnMusicLevels
    /// modulates, to full opacity.
    /// </summary>
    private void StopMusicBeat()
    {
        if (_musicBeatSubscribed)
        {
            MusicBeatService.Unsubscribe(OnMusicLevels);
            _musicBeatSubscribed = false;
        }
        _footerBeat?.Reset();
        if (FooterBeatHost != null) FooterBeatHost.Opacity = 0;
        AccentDot.Opacity = 1;
    }

    private void OnMusicLevels(float[] levels)
    {
        _footerBeat?.ApplyLevels(levels);
        // 头部圆点用各段的最大值做「整体律动」，不依赖单个 bin。
        float maxLevel = 0f;
        foreach (var v in levels)
            if (v > maxLevel) maxLevel = v;
        AccentDot.Opacity = 0.55 + Math.Clamp(maxLevel, 0f, 1f) * 0.45;
    }

    private void UpdateRootClip()
    {
        var w = RootBorder.ActualWidth;
        var h = RootBorder.ActualHeight;
        // Skipped until layout has given the border a real size, so a zero-sized clip never hides
        // the content.
        if (w <= 0 || h <= 0) return;
        RootBorder.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 18, 18);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Menu close failures are swallowed so that the owner's onClosed callback below is still
        // reached.
        try { _iconMenu?.Close(); } catch { }
        try { _chromeMenu?.Close(); } catch { }
        _iconMenu = null;
        _chromeMenu = null;
        _onClosed(this);
    }

    // —— 头部：左键拖拽，右键菜单 ——
    private void OnHeadMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging is ignored while pinned or while the title is being edited. Double clicks fall
        // through to OnTitleMouseDown, which starts a rename.
        if (e.ChangedButton != MouseButton.Left || _model.Pinned || _titleEdit != null) return;
        if (e.ClickCount >= 2) return; // 双击 → 改名
        // DragMove returns only after the button is released, so the following save records the
        // final position.
        try { DragMove(); } catch { }
        PersistGeometry();
        DesktopLayer.TryPinFence(this);
    }

    private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.ClickCount < 2) return;
        BeginRenameTitle();
        e.Handled = true;
    }

    private void OnHeadRightUp(object sender, MouseButtonEventArgs e)
    {
        var src = e.OriginalSource as DependencyObject;
        // Right-clicks that land on header buttons are left to those buttons.
        if (IsUnderChromeButton(src)) return;
        var pos = e.GetPosition(this);
        ShowChromeMenu(pos);
        e.Handled = true;
    }

    private void OnPinClick(object sender, RoutedEventArgs e)
    {
        // Flips the model flag first, so the chrome, resize mode and saved state all read the new
        // value.
        _model.Pinned = !_model.Pinned;
        SyncPinChrome();
        ApplyInteractMode();
        PersistGeometry();
        DesktopLayer.TryPinFence(this);
    }

    private void OnCollapseClick(object sender, RoutedEventArgs e)
    {
        // Only the local flag flips here. PersistGeometry copies it into Model.Collapsed and
        // leaves the stored height alone while collapsed.
        _collapsed = !_collapsed;
        ApplyCollapsed(animate: true);
        PersistGeometry();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Showing re-pins the window and may resubscribe to music levels; hiding always drops the
    /// subscription.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (visible)
        {
            if (!IsVisible) Show();
            DesktopLayer.TryPinFence(this);
            SyncMusicBeat();
            return;
        }
        Hide();
        StopMusicBeat();
    }

    public void ReloadMembership(bool showLoading) => _ = RebuildIconsAsync(showLoading);

    /// <summary>
    /// Updates only the model and the visible captions. Persisting the change is left to the
    /// caller, because onChanged is not invoked here.
    /// </summary>
    public void ApplyTitle(string title)
    {
        _model.Title = title;
        TitleText.Text = title;
        Title = "PelreLin · " + title;
    }

    public bool AddPathLocal(string path, bool persist)
    {
        // Rejects paths that can't be normalised, and paths already listed under a different case:
        // "C:\A.txt" and "c:\a.txt" count as one.
        if (!ShellDesktopItems.TryNormalize(path, out path)) return false;
        if (_model.ItemPaths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) return false;
        _model.ItemPaths.Add(path);
        // With persist false the model still changes and the icons rebuild, but onChanged is not
        // raised.
        if (persist) PersistGeometry(saveOnly: true);
        _ = RebuildIconsAsync(showLoading: false);
        return true;
    }

    public bool RemovePathLocal(string path, bool persist) => RemovePathsLocal(new[] { path }, persist) > 0;

    public int RemovePathsLocal(IEnumerable<string> paths, bool persist)
    {
        // Blank entries are dropped and duplicates collapse case-insensitively: ["a", "A", " "]
        // leaves just "a".
        var toRemove = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (toRemove.Count == 0) return 0;

        int removed = 0;
        foreach (var path in toRemove)
        {
            // RemoveAll counts every matching entry, so the total reflects model entries removed,
            // not the number of distinct input paths.
            removed += _model.ItemPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            _selectedPaths.Remove(path);
        }
        // If nothing matched, the method returns without saving or rebuilding.
        if (removed == 0) return 0;
        if (persist) PersistGeometry(saveOnly: true);
        _ = RebuildIconsAsync(showLoading: false);
        return removed;
    }

    private void ApplyInteractMode()
    {
        HeadBar.Cursor = _model.Pinned ? Cursors.Arrow : Cursors.SizeAll;
        // The resize grip is offered only when the fence is both expanded and unpinned.
        if (_collapsed || _model.Pinned)
        {
            ResizeMode = ResizeMode.NoResize;
            return;
        }
        ResizeMode = ResizeMode.CanResizeWithGrip;
    }

    private void SyncPinChrome()
    {
        if (_model.Pinned)
        {
            PinButton.ToolTip = "取消钉住（可拖动）";
            PinButton.Foreground = BrushOf("#FBBF24");
            PinIcon.Fill = BrushOf("#66FBBF24");
            ChromeHost.Opacity = IsMouseOver ? 1 : 0.7;
        }
        else
        {
            PinButton.ToolTip = "钉住固定位置";
            PinButton.Foreground = BrushOf(_lightTheme ? "#64748B" : "#C8D0DC");
            PinIcon.Fill = Brushes.Transparent;
            ChromeHost.Opacity = IsMouseOver ? 1 : 0.45;
        }
        ApplyInteractMode();
        var iconColor = BrushOf(_lightTheme ? "#64748B" : "#C8D0DC");
        if (CollapseButton != null) CollapseButton.Foreground = iconColor;
        // The close button is found as the last child of ChromeHost, so it only gets recoloured
        // while it stays the final Button there.
        if (ChromeHost.Children.Count > 0 && ChromeHost.Children[^1] is Button closeBtn)
            closeBtn.Foreground = iconColor;
        if (FilterClearBtn != null) FilterClearBtn.Foreground = iconColor;
    }

    private void SyncSearchChrome()
    {
        if (SearchButton == null) return;
        // The search icon takes the accent while search is open and the neutral grey otherwise.
        SearchButton.Foreground = _filterOpen
            ? BrushOf(SoftAccentHex())
            : BrushOf(_lightTheme ? "#64748B" : "#C8D0DC");
    }

    private void ApplyCollapsed(bool animate)
    {
        BodyScroll.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        // Collapsing hides the search bar but keeps it open with its query, so expanding shows the
        // same filter again.
        if (_collapsed) SetFilterOpen(_filterOpen, clearQuery: false);
        else if (_filterOpen) FilterBar.Visibility = Visibility.Visible;
        CollapseIcon.Data = _collapsed ? ChevronRight : ChevronDown;
        CollapseButton.ToolTip = _collapsed ? "展开" : "折叠";
        LoadingOverlay.Visibility = Visibility.Collapsed;
        DropGlow.Opacity = 0;
        // A height of 80 or less is not remembered, so the 52-pixel strip can't become the
        // expanded height. Example: expanded at 300, then collapsed and expanded again, the fence
        // returns to 300. A remembered 90 expands to the 120 minimum.
        if (_collapsed)
        {
            if (Height > 80) _expandedHeight = Height;
            Height = 52;
            MinHeight = 52;
            StopMusicBeat();
        }
        else
        {
            MinHeight = 72;
            Height = Math.Max(120, _expandedHeight);
            SyncMusicBeat();
        }
        ApplyInteractMode();
    }

    private void OnSearchClick(object sender, RoutedEventArgs e)
    {
        if (_collapsed)
        {
            // Expands first, so the filter bar can be shown. Model.Collapsed is set directly and
            // onChanged raised, because PersistGeometry is not called on this path.
            _collapsed = false;
            _model.Collapsed = false;
            ApplyCollapsed(animate: true);
            _onChanged(this);
        }
        // Toggles search; closing clears the query, since clearQuery is true exactly when search
        // was open.
        SetFilterOpen(!_filterOpen, clearQuery: _filterOpen);
    }

    private void SetFilterOpen(bool open, bool clearQuery)
    {
        _filterOpen = open;
        FilterBar.Visibility = open && !_collapsed ? Visibility.Visible : Visibility.Collapsed;
        SearchButton.ToolTip = open ? "关闭搜索" : "搜索本分区图标";
        SyncSearchChrome();
        // Clearing the text raises OnFilterTextChanged, which reapplies the filter with an empty
        // query.
        if (clearQuery && !string.IsNullOrEmpty(_filterQuery))
            FilterBox.Text = "";
        // Focus is queued at Input priority rather than set at once, so it happens after the
        // Visibility change has been processed.
        if (open && !_collapsed)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FilterBox.Focus();
                FilterBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Leaves mouse-downs inside the filter bar unhandled, so they keep routing to the controls
    /// inside it.
    /// </summary>
    private void OnFilterBarPreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        e.Handled = false;

    private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
    {
        // Matching uses the trimmed text. The placeholder and clear button look at the raw text,
        // so "  " hides the placeholder yet matches every icon.
        _filterQuery = FilterBox.Text?.Trim() ?? "";
        FilterPlaceholder.Visibility = string.IsNullOrEmpty(FilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        FilterClearBtn.Visibility = string.IsNullOrEmpty(FilterBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        ApplyFilter();
    }

    private void OnFilterClearClick(object sender, RoutedEventArgs e)
    {
        FilterBox.Text = "";
        FilterBox.Focus();
    }

    private void OnFilterPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape works in two stages: the first press clears a non-empty query, and the next press
        // closes the search and returns focus to the body.
        if (e.Key == Key.Escape)
        {
            if (!string.IsNullOrEmpty(FilterBox.Text))
                FilterBox.Text = "";
            else
            {
                SetFilterOpen(false, clearQuery: true);
                BodyScroll.Focus();
            }
            e.Handled = true;
        }
    }

    private void ApplyFilter()
    {
        var q = _filterQuery;
        int shown = 0, total = 0;
        foreach (var child in IconHost.Children)
        {
            if (child is not Button b || b.Tag is not string path) continue;
            total++;
            var name = DisplayNameOf(path);
            // Case-insensitive match on either the display name or the full path. An empty query
            // shows everything.
            bool match = string.IsNullOrEmpty(q)
                || name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || path.Contains(q, StringComparison.OrdinalIgnoreCase);
            b.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match) shown++;
            else if (_selectedPaths.Contains(path)) _selectedPaths.Remove(path);
        }
        // With an empty query nothing was hidden or deselected, so the selection repaint is
        // skipped.
        if (!string.IsNullOrEmpty(q)) SyncSelectionChrome();
        _totalIconCount = total;
        // Shows "10" when everything matches and "3/10" when three of ten buttons pass the filter.
        CountText.Text = string.IsNullOrEmpty(q) || shown == total
            ? total.ToString()
            : $"{shown}/{total}";
    }

    private static string DisplayNameOf(string path) => ShellDesktopItems.DisplayName(path);

    private async Task RebuildIconsAsync(bool showLoading)
    {
        // Claims a new epoch before clearing, which makes any older rebuild still awaiting a yield
        // return without adding more buttons.
        var epoch = ++_rebuildEpoch;
        if (showLoading) SetLoading(true);
        IconHost.Children.Clear();
        _selectedPaths.Clear();
        HideMarquee();

        // Paths that no longer exist are kept in the model but get no button.
        var paths = _model.ItemPaths.Where(ShellDesktopItems.Exists).ToList();
        int count = 0;
        foreach (var path in paths)
        {
            if (epoch != _rebuildEpoch) return;
            IconHost.Children.Add(MakeIconButton(path));
            count++;
            // Yields at Background priority after every sixth button, so a large fence loads
            // without freezing input. Fourteen paths yield after the 6th and 12th buttons.
            if (count % 6 == 0)
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        }
        // A superseded run exits before touching the counter or the spinner; the newer run turns
        // the spinner off when it finishes.
        if (epoch != _rebuildEpoch) return;

        _totalIconCount = count;
        ApplyFilter();
        SetLoading(false);
    }

    private Button MakeIconButton(string path)
    {
        var displayName = DisplayNameOf(path);
        // Tag holds the item path. Filtering, selection, hit tests and IsUnderIconButton all
        // identify icons by this string Tag.
        var btn = new Button
        {
            Style = (Style)FindResource("FenceIconBtn"),
            ToolTip = displayName + "\n单击打开 · Ctrl+单击多选 · 空白处拖拽框选 · 右键移出",
            Tag = path
        };
        btn.AllowDrop = false;
        // Not focusable, so keyboard focus stays on BodyScroll, where Delete, Escape and Ctrl+F
        // are handled.
        btn.Focusable = false;
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var img = new Image
        {
            Width = 32,
            Height = 32,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Source = ShellFileIcon.Get(path)
        };
        // The image and label don't take hit tests, so the mouse always targets the button itself.
        img.IsHitTestVisible = false;
        // 像素对齐，避免图标缩放发虚
        img.SnapsToDevicePixels = true;
        img.UseLayoutRounding = true;
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);

        var label = new TextBlock
        {
            Text = displayName,
            FontSize = 11,
            Foreground = BrushOf(_lightTheme ? "#1E293B" : "#F0F4F8"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 68,
            MaxHeight = 32,
            Margin = new Thickness(0, 6, 0, 0),
            Opacity = 0.95,
            IsHitTestVisible = false
        };
        sp.Children.Add(img);
        sp.Children.Add(label);
        btn.Content = sp;

        btn.Click += (_, _) =>
        {
            // A Click that follows a completed drag is consumed once and resets the flag.
            if (_iconDidDrag) { _iconDidDrag = false; return; }
            // 管理模式：Ctrl + 单击 = 切换选中，不启动
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ToggleSelected(path);
                BodyScroll.Focus();
                return;
            }
            // A plain click drops any multi-selection, opens the item, and reports the open to the
            // service.
            ClearSelection();
            DesktopScanner.OpenItem(path);
            _service.NoteItemOpened(path);
        };
        btn.PreviewMouseLeftButtonDown += OnIconPreviewDown;
        btn.PreviewMouseMove += OnIconPreviewMove;
        // Releasing the button cancels a pending drag, so a later move can't start one from a
        // stale origin.
        btn.PreviewMouseLeftButtonUp += (_, _) => _iconDragOrigin = null;
        btn.PreviewMouseRightButtonUp += (_, e) =>
        {
            ShowIconMenu(path, e.GetPosition(this));
            e.Handled = true;
        };
        return btn;
    }

    private void ShowIconMenu(string path, Point localPos)
    {
        // Right-clicking an unselected icon makes it the only selection. Right-clicking inside an
        // existing selection keeps the whole set as the batch target.
        if (!_selectedPaths.Contains(path))
        {
            ClearSelection();
            _selectedPaths.Add(path);
            SyncSelectionChrome();
        }
        bool batch = _selectedPaths.Count > 1;
        var targetPaths = batch ? _selectedPaths.ToArray() : new[] { path };
        if (_iconMenu == null) _iconMenu = new FenceIconMenuWindow();
        var screen = PointToScreen(localPos);
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts device pixels to DIPs for the popup: a screen point (1500, 900) at 150 %
        // scaling becomes (1000, 600).
        var popupAnchor = new Point(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY);
        // The open and reveal actions always use the clicked path. Copy, remove and delete act on
        // the whole batch, and copy joins the paths with newlines.
        _iconMenu.ShowFor(
            popupAnchor,
            () => { DesktopScanner.OpenItem(path); _service.NoteItemOpened(path); },
            () => DesktopScanner.RevealInExplorer(path),
            () => { try { Clipboard.SetText(batch ? string.Join(Environment.NewLine, targetPaths) : path); } catch { } },
            () => { _service.TryRemoveMany(targetPaths, this); ClearSelection(); },
            () => DeleteSelectionToRecycle(targetPaths),
            removeLabel: batch ? $"从分区移除（{targetPaths.Length}）" : "从分区移除",
            deleteLabel: batch ? $"删除到回收站（{targetPaths.Length}）" : "删除到回收站",
            batch: batch);
    }

    private void ShowChromeMenu(Point localPos)
    {
        // Hides any open icon menu first, so only one of the two popups is visible.
        try { _iconMenu?.Hide(); } catch { }
        if (_chromeMenu == null) _chromeMenu = new FenceChromeMenuWindow();
        var screen = PointToScreen(localPos);
        var dpi = VisualTreeHelper.GetDpi(this);
        var popupAnchor = new Point(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY);

        _chromeMenu.ShowFor(
            popupAnchor,
            light: _lightTheme,
            accent: _skin,
            onRename: () => BeginRenameTitle(),
            onSync: () =>
            {
                _service.SyncFence(this);
                GlassChrome.Toast("已同步此分区", this);
            },
            onEmpty: () =>
            {
                // Emptying asks for confirmation only when there is something to remove. Files
                // stay on disk; the service only clears membership.
                if (_model.ItemPaths.Count == 0) { GlassChrome.Toast("分区已是空的", this); return; }
                if (!GlassChrome.Confirm("清空分区",
                        $"将从「{_model.Title}」移除 {_model.ItemPaths.Count} 项？\n文件仍保留在桌面，不会删除。",
                        this)) return;
                _service.EmptyFence(this);
                ClearSelection();
                GlassChrome.Toast("已清空分区", this);
            },
            onClose: () =>
            {
                if (!GlassChrome.Confirm("关闭分区", $"关闭「{_model.Title}」？\n不会删除文件，仅移除此分区卡片。", this)) return;
                Close();
            });
    }

    /// <summary>
    /// 标题栏内联编辑：把 TitleText 替换成 TextBox（回车/失焦提交；Esc 取消）。
    /// 编辑期间标题栏不响应拖拽。
    /// </summary>
    private void BeginRenameTitle()
    {
        // A second rename request while the box is open is ignored. The box needs TitleText to sit
        // inside a StackPanel.
        if (_titleEdit != null) return;
        if (TitleText.Parent is not StackPanel panel) return;
        TitleText.Visibility = Visibility.Collapsed;
        var accent = _skin.Accent;
        var box = new TextBox
        {
            Text = _model.Title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 88,
            MaxWidth = 180,
            MaxLength = FenceService.MaxTitleLength,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(_lightTheme ? (byte)0xEE : (byte)0x55, 255, 255, 255)),
            Foreground = BrushOf(_lightTheme ? "#0F172A" : "#F5F7FA"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1.5),
            CaretBrush = new SolidColorBrush(accent),
            SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, accent.R, accent.G, accent.B))
        };
        // 在 TitleText 后插入
        var idx = panel.Children.IndexOf(TitleText);
        // Inserted right after the hidden TitleText, so it takes the title's place in the header.
        panel.Children.Insert(idx + 1, box);
        _titleEdit = box;
        box.SelectAll();
        box.Focus();
        Keyboard.Focus(box);

        // Removes the box and restores TitleText. Only a commit calls the service, and the toast
        // appears only if the model title actually changed, so a rename that leaves the title as
        // it was shows nothing.
        void Commit(bool commit)
        {
            if (_titleEdit == null) return;
            var raw = _titleEdit.Text;
            panel.Children.Remove(_titleEdit);
            _titleEdit = null;
            TitleText.Visibility = Visibility.Visible;
            if (commit)
            {
                var prev = _model.Title;
                _service.RenameFence(this, raw);
                if (!string.Equals(prev, _model.Title, StringComparison.Ordinal))
                    GlassChrome.Toast($"已重命名为「{_model.Title}」", this);
            }
        }

        // Losing focus counts as a commit, just as Enter does; only Escape discards the edit.
        box.LostKeyboardFocus += (_, _) => Commit(true);
        box.KeyDown += (_, ev) =>
        {
            if (ev.Key == Key.Enter) { Commit(true); ev.Handled = true; }
            else if (ev.Key == Key.Escape) { Commit(false); ev.Handled = true; }
        };
    }

    private void DeleteSelectionToRecycle(string[] paths)
    {
        if (paths.Length == 0) return;
        // The system-icon wording applies only when every path is a shell path. A mixed selection
        // is described as going to the recycle bin.
        bool nonRecyclable = paths.All(ShellDesktopItems.IsShellPath);
        var msg = paths.Length == 1
            ? (nonRecyclable
                ? "将「" + DisplayNameOf(paths[0]) + "」从分区移除？\n系统图标不会进回收站。"
                : "将「" + DisplayNameOf(paths[0]) + "」移到回收站？\n可在回收站还原。")
            : (nonRecyclable ? $"将选中的 {paths.Length} 个系统图标从分区移除？" : $"将选中的 {paths.Length} 项移到回收站？\n可在回收站还原。");
        if (!GlassChrome.Confirm(nonRecyclable ? "从分区移除" : "删除到回收站", msg, this, danger: true)) return;
        // n is the number the service reports as handled. When it is zero, the service's error
        // text is shown, or a generic failure message if there is none.
        int n = _service.TryDeleteToRecycleBin(paths, this, out var err);
        ClearSelection();
        if (n > 0)
            GlassChrome.Toast(nonRecyclable
                ? (n == 1 ? "已从分区移除" : $"已从分区移除（{n}）")
                : (n == 1 ? "已移到回收站" : $"已移到回收站（{n}）"), this);
        else
            GlassChrome.Toast(err ?? "删除失败", this);
    }

    private void OnIconPreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (sender is not Button b || b.Tag is not string path) return;
        // Ctrl+单击 = 多选管理模式，不是拖拽 —— 完全跳过拖拽起手势
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            _iconDragOrigin = null;
            _iconDidDrag = false;
            return;
        }
        _iconDragOrigin = e.GetPosition(this);
        _iconDidDrag = false;
        // 非 Ctrl 单击：若该图标不在已选集合，自动切换到只选它
        if (!_selectedPaths.Contains(path))
        {
            ClearSelection();
            _selectedPaths.Add(path);
            SyncSelectionChrome();
        }
    }

    private void OnIconPreviewMove(object sender, MouseEventArgs e)
    {
        if (_iconDragOrigin == null || e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not Button b || b.Tag is not string path) return;
        var now = e.GetPosition(this);
        // A drag starts only when the pointer has moved at least the system drag distance on one
        // axis.
        if (Math.Abs(now.X - _iconDragOrigin.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(now.Y - _iconDragOrigin.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Clears the origin so the remaining moves of this press don't start a second drag. The
        // flag suppresses the Click raised afterwards.
        _iconDragOrigin = null;
        _iconDidDrag = true;
        CancelMarquee();

        // Drags the whole selection when the pressed icon is part of it, otherwise just that icon.
        var targetPaths = _selectedPaths.Contains(path) && _selectedPaths.Count > 0
            ? _selectedPaths.ToArray()
            : new[] { path };
        _draggingPath = path;
        var data = new DataObject();
        // The private "PelreLin.FenceItem" format is set only for a single item. It marks the drop
        // as an internal move; FileDrop alone means a copy from outside. Multi-item drags
        // therefore always arrive as a copy.
        if (targetPaths.Length == 1)
            data.SetData("PelreLin.FenceItem", targetPaths[0]);
        data.SetData(DataFormats.FileDrop, targetPaths);
        try
        {
            // DoDragDrop blocks until the drop ends, so the finally block runs after any drop on
            // this window has been handled.
            DragDrop.DoDragDrop(sender as DependencyObject ?? this, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch { }
        finally
        {
            _draggingPath = null;
            DropGlow.Opacity = 0;
        }
    }

    private void OnBodyPreviewLeftDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || IsUnderIconButton(e.OriginalSource as DependencyObject))
            return;
        // Starts a marquee on blank body space. Focus moves to the body so keyboard shortcuts
        // apply to the new selection.
        BodyScroll.Focus();
        _marqueeAdditive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        _marqueeBaseline = _marqueeAdditive
            ? new HashSet<string>(_selectedPaths, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_marqueeAdditive) ClearSelection();
        _marqueeActive = true;
        // Marquee points are taken relative to IconHost, the same space that ApplyMarqueeHitTest
        // uses for the button bounds.
        _marqueeOrigin = e.GetPosition(IconHost);
        UpdateMarqueeRect(_marqueeOrigin);
        // Capturing the mouse keeps move and up events coming while the pointer leaves the body.
        BodyScroll.CaptureMouse();
        e.Handled = true;
    }

    private void OnBodyPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_marqueeActive || e.LeftButton != MouseButtonState.Pressed) return;
        var cur = e.GetPosition(IconHost);
        UpdateMarqueeRect(cur);
        ApplyMarqueeHitTest(GetMarqueeBounds(_marqueeOrigin, cur));
        e.Handled = true;
    }

    private void OnBodyPreviewLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (!_marqueeActive) return;
        var cur = e.GetPosition(IconHost);
        UpdateMarqueeRect(cur);
        ApplyMarqueeHitTest(GetMarqueeBounds(_marqueeOrigin, cur));
        EndMarquee();
        e.Handled = true;
    }

    private void OnBodyPreviewRightUp(object sender, MouseButtonEventArgs e)
    {
        // A right-click on blank space shows the fence menu when nothing is selected; otherwise it
        // shows the batch icon menu anchored to the first path the set enumerates.
        if (IsUnderIconButton(e.OriginalSource as DependencyObject)) return;
        if (_selectedPaths.Count == 0)
        {
            ShowChromeMenu(e.GetPosition(this));
            e.Handled = true;
            return;
        }
        var first = _selectedPaths.First();
        ShowIconMenu(first, e.GetPosition(this));
        e.Handled = true;
    }

    private void OnBodyPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape drops both the selection and any running marquee.
            ClearSelection();
            CancelMarquee();
            e.Handled = true;
            return;
        }
        // Ctrl+F 或 F3 打开搜索
        if ((e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) || e.Key == Key.F3)
        {
            // Ctrl+F and F3 open search and expand a collapsed fence first, in the same way as the
            // search button.
            if (_collapsed)
            {
                _collapsed = false;
                _model.Collapsed = false;
                ApplyCollapsed(animate: true);
                _onChanged(this);
            }
            SetFilterOpen(open: true, clearQuery: false);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Delete && e.Key != Key.Back) return;
        if (_selectedPaths.Count == 0) return;
        var targets = _selectedPaths.ToArray();
        // Shift+Delete sends the items to the recycle bin after confirmation. Delete or Backspace
        // alone only removes them from the fence.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.Delete)
        {
            DeleteSelectionToRecycle(targets);
        }
        else
        {
            _service.TryRemoveMany(targets, this);
            ClearSelection();
        }
        e.Handled = true;
    }

    private void ClearSelection()
    {
        // Skips the repaint when nothing is selected.
        if (_selectedPaths.Count == 0) return;
        _selectedPaths.Clear();
        SyncSelectionChrome();
    }

    private void ToggleSelected(string path)
    {
        // HashSet.Add returns false when the path is already present, and then the path is removed
        // instead.
        if (!_selectedPaths.Add(path)) _selectedPaths.Remove(path);
        SyncSelectionChrome();
    }

    private void SyncSelectionChrome()
    {
        foreach (var child in IconHost.Children)
        {
            if (child is not Button b || b.Tag is not string path) continue;
            var selected = _selectedPaths.Contains(path);
            b.Background = selected ? _selectBg : Brushes.Transparent;
            b.BorderBrush = selected ? _selectBorder : Brushes.Transparent;
        }
    }

    private void UpdateMarqueeRect(Point current)
    {
        var rect = GetMarqueeBounds(_marqueeOrigin, current);
        MarqueeRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(MarqueeRect, rect.X);
        Canvas.SetTop(MarqueeRect, rect.Y);
        // Keeps at least 1 × 1 so the rectangle stays visible on a plain click.
        MarqueeRect.Width = Math.Max(1, rect.Width);
        MarqueeRect.Height = Math.Max(1, rect.Height);
    }

    private void ApplyMarqueeHitTest(Rect marquee)
    {
        IEnumerable<string> baseline = _marqueeBaseline ?? Enumerable.Empty<string>();
        var next = new HashSet<string>(baseline, StringComparer.OrdinalIgnoreCase);
        foreach (var child in IconHost.Children)
        {
            // Buttons hidden by the filter can't be marquee-selected.
            if (child is not Button b || b.Tag is not string path || b.Visibility != Visibility.Visible) continue;
            var br = b.TranslatePoint(new Point(0, 0), IconHost);
            var r = new Rect(br.X, br.Y, b.ActualWidth, b.ActualHeight);
            // Example: baseline {A} with the marquee over B and C gives {A, B, C}. Shrinking it
            // back off C drops C again, while A stays.
            if (marquee.IntersectsWith(r)) next.Add(path);
        }
        // Skips clearing and repainting when the selection is unchanged.
        if (next.SetEquals(_selectedPaths)) return;
        _selectedPaths.Clear();
        foreach (var p in next) _selectedPaths.Add(p);
        SyncSelectionChrome();
    }

    private void EndMarquee()
    {
        _marqueeActive = false;
        _marqueeBaseline = null;
        HideMarquee();
        if (BodyScroll.IsMouseCaptured) BodyScroll.ReleaseMouseCapture();
        // Focus moves to the body only when the marquee left something selected, so the keyboard
        // shortcuts can act on it.
        if (_selectedPaths.Count > 0) BodyScroll.Focus();
    }

    private void CancelMarquee()
    {
        // Without an active marquee, only the rectangle is hidden, leaving focus and capture
        // alone.
        if (!_marqueeActive) { HideMarquee(); return; }
        EndMarquee();
    }

    private void HideMarquee()
    {
        MarqueeRect.Visibility = Visibility.Collapsed;
        MarqueeRect.Width = 0;
        MarqueeRect.Height = 0;
    }

    private static Rect GetMarqueeBounds(Point a, Point b)
    {
        // Normalises any drag direction: a = (50, 40) and b = (20, 70) give Rect(20, 40, 30, 30).
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new Rect(x, y, Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }

    private static bool IsUnderIconButton(DependencyObject? source)
    {
        while (source != null)
        {
            // Walks up the visual parents; any Button with a string Tag counts as an icon.
            if (source is Button b && b.Tag is string) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>右键可落在 ⌕ / ▾ / × 上（source 会变成按钮，不能再当空白处）。</summary>
    private static bool IsUnderChromeButton(DependencyObject? source)
    {
        while (source != null)
        {
            // Unlike the icon check, any Button ancestor counts, so header controls keep their own
            // right-click behaviour.
            if (source is Button) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void OnBodyDragOver(object sender, DragEventArgs e)
    {
        if (!CanAcceptDrop(e))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // Reports Move for items carrying the internal format and Copy for plain file drops.
        e.Effects = e.Data.GetDataPresent("PelreLin.FenceItem")
            ? DragDropEffects.Move
            : DragDropEffects.Copy;
        DropGlow.Opacity = 1;
        e.Handled = true;
    }

    private void OnBodyDragLeave(object sender, DragEventArgs e) => DropGlow.Opacity = 0;

    private void OnBodyDrop(object sender, DragEventArgs e)
    {
        DropGlow.Opacity = 0;
        if (!CanAcceptDrop(e))
        {
            e.Handled = true;
            return;
        }
        foreach (var path in ExtractDropPaths(e.Data))
        {
            // When the item dragged from this window is dropped back here as an internal move, it
            // is skipped, so it stays where it is.
            if (string.Equals(path, _draggingPath, StringComparison.OrdinalIgnoreCase) &&
                e.Data.GetDataPresent("PelreLin.FenceItem"))
                continue;
            _service.TryAddOrMove(path, this, excludeZeroBased: null);
        }
        e.Handled = true;
    }

    private bool CanAcceptDrop(DragEventArgs e)
    {
        // A collapsed fence rejects every drop, because its body is hidden.
        if (_collapsed) return false;
        var nd = e.Data;
        return nd.GetDataPresent("PelreLin.FenceItem") ||
               nd.GetDataPresent(DataFormats.FileDrop);
    }

    private static IEnumerable<string> ExtractDropPaths(IDataObject data)
    {
        // The single internal path takes precedence; otherwise each non-blank FileDrop entry is
        // returned, in the order given.
        if (data.GetDataPresent("PelreLin.FenceItem") &&
            data.GetData("PelreLin.FenceItem") is string single &&
            !string.IsNullOrWhiteSpace(single))
        {
            yield return single;
            yield break;
        }
        if (data.GetDataPresent(DataFormats.FileDrop) &&
            data.GetData(DataFormats.FileDrop) is string[] files)
        {
            foreach (var f in files.Where(f => !string.IsNullOrWhiteSpace(f)))
                yield return f;
        }
    }

    private void SetLoading(bool on)
    {
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            // One full turn every 850 ms, repeating until the spinner is switched off.
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(850))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            LoadSpin.BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        else
        {
            // Removes the running animation and resets the angle, so the next show starts from 0.
            LoadSpin.BeginAnimation(RotateTransform.AngleProperty, null);
            LoadSpin.Angle = 0;
        }
    }

    private void PersistGeometry(bool saveOnly = false)
    {
        // Calls before Loaded are ignored, so the constructor's initial property assignments never
        // overwrite the model.
        if (!IsLoaded) return;
        _model.X = Left;
        _model.Y = Top;
        _model.Width = Width;
        // Height is recorded only while expanded, so a collapsed fence keeps its expanded height
        // in the model.
        if (!_collapsed)
        {
            _model.Height = Height;
            _expandedHeight = Height;
        }
        _model.Collapsed = _collapsed;
        _onChanged(this);
    }
}
