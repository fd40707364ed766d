/*
 * A WPF panel for setting up desktop fences: the user picks a preset and item groups, creates or
 * syncs fences, toggles fence visibility, hides the system desktop icons and sets two saved app
 * options. The constructor builds the group rows, but every service-backed handler does nothing
 * until Attach supplies the FenceService, ConfigService and AppConfig. Attach copies the current
 * state into the controls while `_syncing` is set, so the change handlers ignore those updates.
 * Each group row carries a GroupTag holding its key and its count TextBlock, which SelectedGroups
 * reads for keys and RefreshStatus fills with scan counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelreLin.Desktop.Fences;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

public partial class DesktopPanel : UserControl
{
    /// <summary>
    /// Raised after the user changes the orb-organize checkbox and the new value has been written
    /// to the config, so an owner can react.
    /// </summary>
    public event Action? OrganizeWithOrbChanged;
    private FenceService? _fences;
    private ConfigService? _config;
    private AppConfig? _appConfig;
    /// <summary>
    /// Set while code assigns control states; each guarded handler returns at once, so a
    /// programmatic IsChecked change is not handled as user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Preset key from the checked radio button; it is only used when Create is clicked, and Attach
    /// replaces it with the layout's preset.
    /// </summary>
    private string _preset = "classic";
    /// <summary>
    /// Group key to row toggle, filled by AddGroupRow; SelectedGroups and RefreshStatus both walk
    /// it.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> _groupToggles = new();

    public DesktopPanel()
    {
        InitializeComponent();
        BuildGroupRows();
    }

    public void Attach(FenceService fences, ConfigService config, AppConfig appConfig)
    {
        // Drop the handler on any earlier service first, so calling Attach again does not leave
        // duplicate LayoutChanged subscriptions.
        if (_fences != null)
            _fences.LayoutChanged -= OnLayoutChanged;
        _fences = fences;
        _config = config;
        _appConfig = appConfig;
        _fences.LayoutChanged += OnLayoutChanged;

        _syncing = true;
        _preset = fences.Layout.Preset;
        foreach (UIElement child in PresetHost.Children)
        {
            if (child is RadioButton rb && rb.Tag is string tag)
                rb.IsChecked = tag == _preset;
        }

        // Case-insensitive match, and an empty EnabledGroups turns every row on: [] checks all six
        // rows, while ["Apps"] checks only the "apps" row.
        var enabled = new HashSet<string>(fences.Layout.EnabledGroups, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, toggle) in _groupToggles)
            toggle.IsChecked = enabled.Count == 0 || enabled.Contains(key);

        FencesToggle.IsChecked = fences.FencesVisible;
        HideNativeIconsBox.IsChecked = DesktopNativeIcons.IsHidden();
        OrganizeWithOrbBox.IsChecked = appConfig.DesktopOrganizeWithOrb;
        ShellMenuBox.IsChecked = appConfig.DesktopShellOrganizeMenu;
        _syncing = false;

        // With no items from an earlier scan, run a fresh scan so the counts are not all zero on
        // first display.
        if (fences.LastScan.Items.Count == 0)
            RefreshStatus(fences.Scan());
        else
            RefreshStatus(fences.LastScan);
    }

    private void OnOrganizeWithOrbChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing || _appConfig == null || _config == null)
            return;
        // A failed save is caught, so the status text and event still follow the new in-memory
        // value.
        _appConfig.DesktopOrganizeWithOrb = OrganizeWithOrbBox.IsChecked == true;
        try
        {
            _config.Save(_appConfig);
        }
        catch
        {
        }

        StatusText.Text = _appConfig.DesktopOrganizeWithOrb
            ? "已开启：跟随悬浮球自动整理桌面"
            : "已关闭：不再随悬浮球开关分区";
        OrganizeWithOrbChanged?.Invoke();
    }

    private void OnShellMenuChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing || _appConfig == null || _config == null)
            return;
        _appConfig.DesktopShellOrganizeMenu = ShellMenuBox.IsChecked == true;
        try
        {
            _config.Save(_appConfig);
        }
        catch
        {
        }

        try
        {
            // The running executable's path is passed to the shell menu; if the process path is
            // null, an exe name under the app base directory is used.
            var exePath = Environment.ProcessPath
                ?? System.IO.Path.Combine(AppContext.BaseDirectory, "PelreLin.Desktop.exe");
            DesktopShellOrganizeMenu.SetMenuVisible(_appConfig.DesktopShellOrganizeMenu, exePath);
            // Status names the result: menu hidden, Windows 11 package entry shown, or the classic
            // context-menu entry.
            if (!_appConfig.DesktopShellOrganizeMenu)
                StatusText.Text = "已从桌面右键菜单隐藏";
            else if (DesktopShellOrganizeMenu.IsWin11PackageInstalled())
                StatusText.Text = "已显示桌面右键「桌面整理」";
            else
                StatusText.Text = "已显示经典右键项；若无一级菜单请重装或运行 --register-shell-menu";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"更新右键菜单失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Rows are added in a fixed order; frequent, apps, docs and downloads start checked, folders
    /// and other start unchecked. The border pass runs last because it needs the final row count.
    /// </summary>
    private void BuildGroupRows()
    {
        GroupHost.Children.Clear();
        _groupToggles.Clear();
        AddGroupRow("frequent", DesktopItemKind.Frequent, true);
        AddGroupRow("apps", DesktopItemKind.Apps, true);
        AddGroupRow("docs", DesktopItemKind.Docs, true);
        AddGroupRow("dl", DesktopItemKind.Downloads, true);
        AddGroupRow("folders", DesktopItemKind.Folders, false);
        AddGroupRow("other", DesktopItemKind.Other, false);
        RelayoutGroupRowBorders();
    }

    private void AddGroupRow(string key, DesktopItemKind kind, bool on)
    {
        var toggle = new ToggleButton
        {
            Style = (Style)FindResource("DesktopGroupRow"),
            IsChecked = on,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // 去掉键盘焦点矩形（避免等同选中态的浅蓝边框）
        toggle.FocusVisualStyle = null;

        var dock = new DockPanel();
        // The dot colour is a string from KindAccent parsed by BrushConverter; the cast and `!`
        // assume the string parses.
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 0, 10, 0),
            Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(DesktopScanner.KindAccent(kind))!,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        DockPanel.SetDock(dot, Dock.Left);
        dock.Children.Add(dot);

        // Placeholder count, overwritten by RefreshStatus through the GroupTag reference.
        var count = new TextBlock
        {
            Text = "0",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 2, 0)
        };
        // A resource reference rather than a fixed brush, so a later change to the HubFgMuted
        // resource reaches the row.
        count.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
        // The count is docked right before the label is added; the label, as the last child, takes
        // the remaining width.
        DockPanel.SetDock(count, Dock.Right);
        dock.Children.Add(count);

        var label = new TextBlock
        {
            Text = DesktopScanner.KindLabel(kind),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "HubFgStrong");
        dock.Children.Add(label);

        toggle.Content = dock;
        toggle.Tag = new GroupTag(key, count);
        _groupToggles[key] = toggle;
        GroupHost.Children.Add(toggle);
    }

    /// <summary>
    /// Every row gets a 1px bottom divider except the last, which gets none.
    /// </summary>
    private void RelayoutGroupRowBorders()
    {
        var rows = GroupHost.Children.OfType<ToggleButton>().ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].BorderThickness = i == rows.Count - 1
                ? new Thickness(0)
                : new Thickness(0, 0, 0, 1);
        }
    }

    private void OnPresetChecked(object sender, RoutedEventArgs e)
    {
        if (_syncing)
            return;
        if (sender is RadioButton { Tag: string tag })
            _preset = tag;
    }

    /// <summary>
    /// Clear the dismissed flag and save it before forcing the guide open.
    /// </summary>
    private void OnShowDesktopGuideClick(object sender, RoutedEventArgs e)
    {
        if (_appConfig != null && _config != null)
        {
            _appConfig.DesktopFenceGuideDismissed = false;
            _config.Save(_appConfig);
        }

        FenceGuideWindow.TryShow(_config, _appConfig, force: true);
    }

    private void OnScanClick(object sender, RoutedEventArgs e)
    {
        if (_fences == null)
            return;
        RefreshStatus(_fences.Scan());
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        if (_fences == null)
            return;
        var groups = SelectedGroups();
        var owner = Window.GetWindow(this);
        // The preset and groups chosen in the panel go to the service; the owner window is the one
        // that hosts this control.
        _fences.CreateFromPreset(_preset, groups, owner);
        // Not guarded by `_syncing`, so if the box was unchecked its handler runs and calls
        // SetFencesVisible(true).
        FencesToggle.IsChecked = true;
        RefreshStatus(_fences.LastScan);
        try
        {
            // 创建分区后顺带隐藏系统自带桌面图标
            if (!DesktopNativeIcons.IsHidden())
                DesktopNativeIcons.SetHidden(true);
            // Guarded so updating the checkbox does not run OnHideNativeChanged and call SetHidden
            // a second time.
            _syncing = true;
            HideNativeIconsBox.IsChecked = true;
            _syncing = false;
            // Appends to the scan summary that RefreshStatus just wrote.
            StatusText.Text += $" · 已创建 {_fences.FenceCount} 个分区 · 已隐藏桌面图标";
        }
        catch (Exception ex)
        {
            StatusText.Text += $" · 已创建 {_fences.FenceCount} 个分区 · 隐藏图标失败：{ex.Message}";
        }
    }

    private void OnSyncClick(object sender, RoutedEventArgs e)
    {
        if (_fences == null)
            return;
        _fences.SyncIconsOnly(SelectedGroups());
        RefreshStatus(_fences.LastScan);
        StatusText.Text += " · 已同步图标";
    }

    private void OnFencesToggle(object sender, RoutedEventArgs e)
    {
        if (_syncing || _fences == null)
            return;
        _fences.SetFencesVisible(FencesToggle.IsChecked == true);
    }

    private void OnHideNativeChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing)
            return;
        try
        {
            DesktopNativeIcons.SetHidden(HideNativeIconsBox.IsChecked == true);
            StatusText.Text = HideNativeIconsBox.IsChecked == true
                ? "已隐藏系统桌面图标"
                : "已显示系统桌面图标";
        }
        catch (Exception ex)
        {
            // On failure, the checkbox is set back to the actual icon state under the guard, so
            // this handler is not run again.
            _syncing = true;
            HideNativeIconsBox.IsChecked = DesktopNativeIcons.IsHidden();
            _syncing = false;
            StatusText.Text = $"切换桌面图标失败：{ex.Message}";
        }
    }

    private void OnLayoutChanged()
    {
        if (_fences == null)
            return;
        FencesToggle.IsChecked = _fences.FencesVisible;
    }

    private IReadOnlyList<string> SelectedGroups()
    {
        var list = new List<string>();
        foreach (var toggle in _groupToggles.Values)
        {
            if (toggle.IsChecked != true)
                continue;
            if (toggle.Tag is GroupTag tag)
                list.Add(tag.Key);
        }
        // If no row is checked, "apps" is used, so create and sync always get at least one group.
        return list.Count > 0 ? list : new List<string> { "apps" };
    }

    private void RefreshStatus(DesktopScanResult scan)
    {
        StatusText.Text = $"已扫描 {scan.Items.Count} 个快捷方式";
        foreach (var toggle in _groupToggles.Values)
        {
            if (toggle.Tag is not GroupTag tag)
                continue;
            // Only the "frequent" row shows fixed text instead of a number; a key that ParseGroup
            // cannot map shows "0", and a kind missing from Counts also shows 0.
            var kind = FenceLayoutEngine.ParseGroup(tag.Key);
            if (tag.Key.Equals("frequent", StringComparison.OrdinalIgnoreCase))
            {
                tag.Count.Text = "自动";
            }
            else
            {
                tag.Count.Text = kind.HasValue
                    ? scan.Counts.GetValueOrDefault(kind.Value, 0).ToString()
                    : "0";
            }
        }
    }

    private sealed record GroupTag(string Key, TextBlock Count);
}
