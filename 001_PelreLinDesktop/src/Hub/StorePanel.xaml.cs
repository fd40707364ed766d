/*
 * Drives the module store panel in the hub: it lists store modules as cards, filters them by
 * category and search text, and opens a detail drawer for the selected module. Attach wires the
 * panel to a StoreService and an optional AccountService, and their Changed events drive Refresh
 * and RefreshAuthUi. Installing from a card or from the drawer first goes through a login check,
 * which may show a modal login window before the store is asked to install. Opening a module
 * raises OpenModuleRequested with the module's hub tab, so the host can switch to it. The fields
 * _category, _detailId and _syncing hold the current filter, the open drawer's module and a guard
 * that stops category handlers from re-entering.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

public partial class StorePanel : UserControl
{
    /// <summary>
    /// Raised with the module's HubTab string when the user opens an installed module, either from
    /// a card or from the detail drawer.
    /// </summary>
    public event Action<string>? OpenModuleRequested;

    private StoreService? _store;
    private AccountService? _account;
    private AppConfig? _config;
    private ConfigService? _configService;
    private Action? _onConfigChanged;
    /// <summary>
    /// The tag of the active category filter. "recommended" has no case of its own in RebuildCards,
    /// so it takes the default branch there, which hides coming-soon modules.
    /// </summary>
    private string _category = "recommended";
    /// <summary>
    /// The id of the module shown in the detail drawer, or null when the drawer is closed. Refresh
    /// uses it to redraw an open drawer after the store changes.
    /// </summary>
    private string? _detailId;
    /// <summary>
    /// Set while SelectCategory changes radio buttons from code, so that OnCategoryChecked ignores
    /// the Checked events this raises.
    /// </summary>
    private bool _syncing;

    public StorePanel() => InitializeComponent();

    public void Attach(
        StoreService store,
        AccountService? account = null,
        AppConfig? config = null,
        ConfigService? configService = null,
        Action? onConfigChanged = null)
    {
        // Unsubscribe from the previous services before replacing them, so that calling Attach
        // again does not leave handlers on old services or add the same handler twice.
        if (_store != null) _store.Changed -= Refresh;
        if (_account != null) _account.Changed -= RefreshAuthUi;
        _store = store;
        _account = account;
        _config = config;
        _configService = configService;
        _onConfigChanged = onConfigChanged;
        _store.Changed += Refresh;
        if (_account != null) _account.Changed += RefreshAuthUi;
        // Draw the account chip and the card list at once, without waiting for the first Changed
        // event.
        RefreshAuthUi();
        Refresh();
    }

    /// <summary>外部改头像后刷新商店账号芯片。</summary>
    public void RefreshProfileAvatar() => RefreshAuthUi();

    // ── Auth ────────────────────────────────────────────

    private void RefreshAuthUi()
    {
        // Account Changed may be raised off the UI thread, so the call is queued back onto the
        // dispatcher before any control is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshAuthUi);
            return;
        }

        // The avatar visual is set first, because the initial-letter logic below checks whether
        // the image clip ended up visible.
        ApplyProfileAvatarVisual();

        if (_account == null)
        {
            ProfileNameText.Text = "未登录";
            ProfileHintText.Text = "账号服务未就绪";
            ProfileBadge.Visibility = Visibility.Collapsed;
            ProfileChipBtn.ToolTip = "账号服务未就绪";
            AuthSubtitle.Text = "安装商店模块需登录";
            return;
        }

        if (_account.IsLoggedIn)
        {
            var name = !string.IsNullOrWhiteSpace(_account.DisplayName)
                ? _account.DisplayName!
                : !string.IsNullOrWhiteSpace(_account.Email)
                    ? _account.Email!.Split('@')[0]
                    : "已登录";
            var email = _account.Email ?? "";
            ProfileNameText.Text = name;
            ProfileHintText.Text = string.IsNullOrWhiteSpace(email) ? "点击管理账号" : email;
            ProfileBadge.Visibility = Visibility.Visible;
            ProfileBadgeText.Text = "会员";
            ProfileChipBtn.ToolTip = $"已登录：{email}\n点击退出登录";
            AuthSubtitle.Text = $"已登录 · {name} · 可安装商店模块";
            // The initial letter is only written when no avatar image is showing, that is, when
            // ApplyProfileAvatarVisual fell back to the gradient fill.
            if (ProfileAvatarInitial != null && ProfileAvatarClip?.Visibility != Visibility.Visible)
            {
                ProfileAvatarInitial.Text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "A";
            }
        }
        else
        {
            ProfileNameText.Text = "未登录";
            ProfileHintText.Text = "点击登录";
            ProfileBadge.Visibility = Visibility.Collapsed;
            ProfileChipBtn.ToolTip = "登录或注册 PelreLin 账号";
            AuthSubtitle.Text = "安装商店模块需登录";
            if (ProfileAvatarInitial != null)
                ProfileAvatarInitial.Text = "?";
        }
    }

    private void ApplyProfileAvatarVisual()
    {
        // These named elements may be absent, and in that case the avatar is left as it is.
        if (ProfileAvatarFill == null || ProfileAvatarClip == null || ProfileAvatarImg == null)
            return;

        // Tries the configured avatar path first and then the default avatar, both at size 128.
        // The gradient fallback below is built only when neither loads.
        var img = HubSkinBackgroundStore.TryLoad(_config?.HubAvatarPath, 128)
                  ?? HubSkinBackgroundStore.TryLoadDefaultAvatar(128);
        if (img != null)
        {
            ProfileAvatarImg.Source = img;
            ProfileAvatarClip.Visibility = Visibility.Visible;
            ProfileAvatarFill.Visibility = Visibility.Collapsed;
            if (ProfileAvatarInitial != null)
                ProfileAvatarInitial.Visibility = Visibility.Collapsed;
            return;
        }

        ProfileAvatarImg.Source = null;
        ProfileAvatarClip.Visibility = Visibility.Collapsed;
        ProfileAvatarFill.Visibility = Visibility.Visible;
        if (ProfileAvatarInitial != null)
            ProfileAvatarInitial.Visibility = Visibility.Visible;
        var accent = HubSkinTheme.FromConfig(_config).Accent;
        // The darker stop scales each accent channel to 55 percent. For example, R=200 gives
        // (byte)110.0 = 110.
        var dark = Color.FromRgb(
            (byte)(accent.R * 0.55),
            (byte)(accent.G * 0.55),
            (byte)(accent.B * 0.55));
        // The lighter stop adds 36 to each channel, capped at 255. For example, 230 + 36 = 266 is
        // clamped to 255, so the cast cannot wrap around.
        var light = Color.FromRgb(
            (byte)Math.Min(255, accent.R + 36),
            (byte)Math.Min(255, accent.G + 36),
            (byte)Math.Min(255, accent.B + 36));
        var brush = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.32, 0.28),
            Center = new Point(0.4, 0.38),
            RadiusX = 0.75,
            RadiusY = 0.75
        };
        brush.GradientStops.Add(new GradientStop(light, 0));
        brush.GradientStops.Add(new GradientStop(accent, 0.55));
        brush.GradientStops.Add(new GradientStop(dark, 1));
        // Frozen because the brush is never changed after this point.
        brush.Freeze();
        ProfileAvatarFill.Fill = brush;
    }

    /// <summary>
    /// Returns true only when the account service exists and the user is logged in, either already
    /// or after the login dialog below succeeds. A declined prompt, a cancelled dialog, or a dialog
    /// that closes without a login all return false.
    /// </summary>
    private bool EnsureLoggedInForInstall(string moduleName)
    {
        if (_account == null)
        {
            GlassChrome.Info("账号", "账号服务未就绪，无法安装模块。");
            return false;
        }
        if (_account.IsLoggedIn) return true;

        var go = GlassChrome.Confirm("需要登录", $"安装「{moduleName}」需要登录 PelreLin 账号。\n\n是否现在登录？");
        if (!go) return false;

        var owner = Window.GetWindow(this);
        // The callback passed to the login window refreshes the avatar chip and forwards the
        // config-changed notification to the host.
        var win = new AccountLoginWindow(_account, owner, _config, _configService, () =>
        {
            RefreshProfileAvatar();
            _onConfigChanged?.Invoke();
        });
        bool? ok;
        try
        {
            ok = win.ShowDialog();
        }
        finally
        {
            // The owner window is re-enabled and activated even if ShowDialog throws. Any failure
            // from Activate is ignored, so it cannot hide the dialog's result.
            if (owner != null)
            {
                owner.IsEnabled = true;
                try
                {
                    owner.Activate();
                }
                catch
                {
                }
            }
        }
        // Both conditions are needed: the dialog must report success, and the account must also
        // report a logged-in state.
        if (ok == true && _account.IsLoggedIn)
        {
            GlassChrome.Toast($"欢迎，{_account.Email}");
            Refresh();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Install path shared by the card button and the drawer: stop if there is no store, then
    /// require login, then return the store's own Install result.
    /// </summary>
    private bool TryInstallModule(string id, string displayName)
    {
        if (_store == null) return false;
        if (!EnsureLoggedInForInstall(displayName)) return false;
        return _store.Install(id);
    }

    /// <summary>
    /// Toggles the session. A logged-in user is asked to confirm logout, and a logged-out user gets
    /// the same modal login flow as EnsureLoggedInForInstall, with the same owner restore.
    /// </summary>
    private void OnAuthClick(object sender, RoutedEventArgs e)
    {
        if (_account == null)
        {
            GlassChrome.Info("账号", "账号服务未就绪。");
            return;
        }
        if (_account.IsLoggedIn)
        {
            if (!GlassChrome.Confirm("退出登录", $"退出账号 {_account.Email}？")) return;
            _account.Logout();
            GlassChrome.Toast("已退出登录");
        }
        else
        {
            var owner = Window.GetWindow(this);
            var win = new AccountLoginWindow(_account, owner, _config, _configService, () =>
            {
                RefreshProfileAvatar();
                _onConfigChanged?.Invoke();
            });
            bool? ok;
            try
            {
                ok = win.ShowDialog();
            }
            finally
            {
                if (owner != null)
                {
                    owner.IsEnabled = true;
                    try
                    {
                        owner.Activate();
                    }
                    catch
                    {
                    }
                }
            }
            if (ok == true)
                GlassChrome.Toast($"欢迎，{_account.Email}");
        }
    }

    // ── Rendering ───────────────────────────────────────

    private void Refresh()
    {
        if (_store == null) return;
        // Built-in tab modules are left out of the installed count shown on the filter button,
        // while the "installed" category filter in RebuildCards includes them.
        var installedCount = _store.GetViews().Count(v => v.IsInstalled && !v.Module.BuiltinTab);
        InstalledFilterBtn.Content = $"已安装 {installedCount}";
        RebuildCards();
        // Redraws an open drawer so that its version and buttons match the store's new state, for
        // example after an install.
        if (_detailId != null) ShowDetail(_detailId);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => RebuildCards();

    private void OnCategoryChecked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised by SelectCategory and any sender that is not a RadioButton
        // with a string Tag.
        if (_syncing || sender is not RadioButton { Tag: string tag }) return;
        _category = tag;
        RebuildCards();
    }

    private void OnInstalledFilterClick(object sender, RoutedEventArgs e)
    {
        // The guard is on only for the programmatic check changes. After that, the category is set
        // and the cards are rebuilt once, here, instead of once per Checked event.
        _syncing = true;
        SelectCategory("installed");
        _syncing = false;
        _category = "installed";
        RebuildCards();
    }

    private void SelectCategory(string tag)
    {
        // Checks only the radio button whose Tag equals the given tag and unchecks every other
        // one. If no button has that tag, all of them end up unchecked.
        foreach (var child in CategoryHost.Children)
        {
            if (child is RadioButton rb && rb.Tag is string t)
                rb.IsChecked = t == tag;
        }
    }

    private void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        if (_store == null) return;
        // The status colour and text depend only on the count returned. RebuildCards recognises
        // these exact texts and keeps them visible, so the two places must change together.
        var count = _store.CheckUpdates();
        StatusText.Visibility = Visibility.Visible;
        StatusText.Foreground = Brush(count == 0 ? "#9CA3AF" : "#FBBF24");
        StatusText.Text = count == 0 ? "已是最新" : $"发现 {count} 个可更新模块（MVP：请卸载后重装）";
    }

    /// <summary>
    /// Rebuilds every card from scratch: category filter, then search filter, then one card per
    /// remaining view, in the store's order.
    /// </summary>
    private void RebuildCards()
    {
        if (_store == null) return;
        CardHost.Children.Clear();
        var search = ModuleSearch.Text?.Trim() ?? "";

        IEnumerable<StoreModuleView> source = _store.GetViews();
        // "developer" and "productivity" match on Module.Category and still include coming-soon
        // modules. "installed" keeps installed views. Any other tag, including "recommended",
        // keeps every module that is not ComingSoon.
        source = _category switch
        {
            "developer" => source.Where(v => v.Module.Category == "developer"),
            "productivity" => source.Where(v => v.Module.Category == "productivity"),
            "installed" => source.Where(v => v.IsInstalled),
            _ => source.Where(v => !v.Module.ComingSoon)
        };

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search is a culture-aware, case-insensitive substring match on name, tagline or
            // id. A whitespace-only search counts as no search.
            source = source.Where(v =>
                v.Module.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                v.Module.Tagline.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                v.Module.Id.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        }

        var views = source.ToList();
        // With no matches, the card host stays empty and a status message is shown. The message
        // depends on whether a search was typed and on whether the installed filter is active.
        if (views.Count == 0)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Foreground = Brush("#9CA3AF");
            StatusText.Text = string.IsNullOrWhiteSpace(search)
                ? (_category == "installed" ? "浏览推荐应用，扩展 PelreLin 能力" : "没有匹配的模块")
                : $"未找到「{search}」相关应用";
            return;
        }

        // Clears the status line unless it holds one of the two update-check messages from
        // OnCheckUpdatesClick, so a filter change does not wipe an update result.
        if (StatusText.Text != "已是最新" && !StatusText.Text.StartsWith("发现 ", StringComparison.Ordinal))
        {
            StatusText.Visibility = Visibility.Collapsed;
            StatusText.Text = "";
        }

        foreach (var v in views)
            CardHost.Children.Add(BuildCard(v));
    }

    private Border BuildCard(StoreModuleView view)
    {
        var m = view.Module;
        var card = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 8, 8),
            MinHeight = 118,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            Tag = m.Id,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Focusable = false
        };
        // Resource references are used so the card follows theme changes. The mouse-leave handler
        // restores these same references, replacing the fixed border brush set on hover.
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBg");
        card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");
        card.MouseEnter += (_, _) =>
        {
            card.SetResourceReference(Border.BackgroundProperty, "HubCardHoverBg");
            card.BorderBrush = Brush("#99007AFF");
        };
        card.MouseLeave += (_, _) =>
        {
            card.SetResourceReference(Border.BackgroundProperty, "HubCardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");
        };
        card.MouseLeftButtonUp += (_, e) =>
        {
            // Clicks that began inside any Button on the card are skipped, so the action buttons
            // do not also open the drawer.
            if (e.OriginalSource is DependencyObject src && FindAncestor<Button>(src) != null) return;
            ShowDetail(m.Id);
        };

        var stack = new StackPanel();

        // Icon + name
        var headerDock = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        // The icon's glyph and colours are keyed by the module's HubTab. Unknown tabs take the
        // fallback values in IconGlyph, IconBg and IconFg.
        var icon = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Background = Brush(IconBg(m.HubTab)),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = IconGlyph(m.HubTab),
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Brush(IconFg(m.HubTab)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(icon, Dock.Left);
        headerDock.Children.Add(icon);

        var titleStack = new StackPanel();
        var nameText = new TextBlock
        {
            Text = m.Name,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 14
        };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "HubFgStrong");
        titleStack.Children.Add(nameText);
        var tagText = new TextBlock
        {
            Text = m.Tagline,
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
            MaxHeight = 28,
            LineHeight = 12
        };
        tagText.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
        titleStack.Children.Add(tagText);
        headerDock.Children.Add(titleStack);
        stack.Children.Add(headerDock);

        // Badge + version
        var footerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var badge = MakeBadge(view);
        DockPanel.SetDock(badge, Dock.Right);
        footerDock.Children.Add(badge);
        var verText = new TextBlock
        {
            Text = $"v{m.LatestVersion} · {(m.Embedded ? "内置" : "可下载")}",
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        verText.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
        footerDock.Children.Add(verText);
        stack.Children.Add(footerDock);

        // Primary action
        FrameworkElement actionPanel;
        // The action area has three shapes: a disabled button for coming-soon modules, an
        // open/uninstall pair for installed ones, and an install button for the rest.
        if (m.ComingSoon)
        {
            actionPanel = MakeCardBtn("即将推出", "HubStoreCardBtn", false);
        }
        else if (view.IsInstalled)
        {
            var hasUninstall = view.CanUninstall;
            // Three columns: two equal star columns with a fixed 6-pixel gap between them. Without
            // uninstall, the open button spans all three columns, and the uninstall button is
            // never added to the grid.
            var actionGrid = new Grid();
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var openBtn = MakeCardBtn("打开", "HubStoreCardBtn", true, () =>
            {
                OpenModuleRequested?.Invoke(m.HubTab);
            });
            var unBtn = MakeCardBtn("卸载", "HubStoreCardBtnGhost", hasUninstall, () => _store?.Uninstall(m.Id));
            unBtn.Visibility = hasUninstall ? Visibility.Visible : Visibility.Collapsed;
            if (!hasUninstall)
                Grid.SetColumnSpan(openBtn, 3);
            else
                Grid.SetColumn(unBtn, 2);
            actionGrid.Children.Add(openBtn);
            if (hasUninstall)
                actionGrid.Children.Add(unBtn);
            actionPanel = actionGrid;
        }
        else
        {
            // The install result is ignored here, and the card itself is not changed after the
            // install attempt.
            actionPanel = MakeCardBtn("安装", "HubStoreCardBtnPrimary", true, () =>
            {
                TryInstallModule(m.Id, m.Name);
            });
        }

        stack.Children.Add(actionPanel);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Badge priority is: coming soon, then update available, then installed, then free. An
    /// installed module that has an update therefore shows the update badge.
    /// </summary>
    private Border MakeBadge(StoreModuleView view)
    {
        string label;
        string fgKey;
        string bgKey;
        if (view.Module.ComingSoon)
        {
            label = "待开发";
            fgKey = "HubBadgeSoonFg";
            bgKey = "HubBadgeSoonBg";
        }
        else if (view.HasUpdate)
        {
            label = "可更新";
            fgKey = "HubBadgeUpdateFg";
            bgKey = "HubBadgeUpdateBg";
        }
        else if (view.IsInstalled)
        {
            label = "已安装";
            fgKey = "HubBadgeInstalledFg";
            bgKey = "HubBadgeInstalledBg";
        }
        else
        {
            label = "免费";
            fgKey = "HubBadgeFreeFg";
            bgKey = "HubBadgeFreeBg";
        }

        // A CornerRadius far larger than the badge's height rounds both ends fully, giving a pill
        // shape.
        var border = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.SetResourceReference(Border.BackgroundProperty, bgKey);
        var tb = new TextBlock { Text = label, FontSize = 8, FontWeight = FontWeights.SemiBold };
        tb.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        border.Child = tb;
        return border;
    }

    /// <summary>
    /// Maps a hub tab to a Segoe MDL2 Assets glyph. Tabs not listed share the default glyph.
    /// </summary>
    private static string IconGlyph(string tab) => tab switch
    {
        "codex" => "\uE945",
        "relay" => "\uE8AB",
        "mail" => "\uE715",
        "timer" => "\uE916",
        "desktop" => "\uE8B9",
        "speed" => "\uE9D9",
        "reg" => "\uE77B",
        "capture" => "\uE722",
        "pc-build" => "\uE950",
        _ => "\uE7BF"
    };

    /// <summary>
    /// Background colour string for the icon tile, keyed the same way as IconGlyph, with a shared
    /// default.
    /// </summary>
    private static string IconBg(string tab) => tab switch
    {
        "codex" => "#3310B981",
        "relay" => "#338B5CF6",
        "mail" => "#334F46E5",
        "timer" => "#33D97706",
        "desktop" => "#33F59E0B",
        "speed" => "#33D97706",
        "reg" => "#33EA580C",
        "capture" => "#33DB2777",
        "pc-build" => "#334F8CFF",
        _ => "#330284C7"
    };

    /// <summary>
    /// Foreground colour string for the glyph, paired with the IconBg entry for the same tab.
    /// </summary>
    private static string IconFg(string tab) => tab switch
    {
        "codex" => "#34D399",
        "relay" => "#A78BFA",
        "mail" => "#818CF8",
        "timer" => "#F59E0B",
        "desktop" => "#FBBF24",
        "speed" => "#F59E0B",
        "reg" => "#FB923C",
        "capture" => "#F472B6",
        "pc-build" => "#71B8FF",
        _ => "#38BDF8"
    };

    /// <summary>
    /// Creates a button with the given style, enabled state and optional click action. FindResource
    /// throws if styleKey is not a resource in scope.
    /// </summary>
    private Button MakeCardBtn(string text, string styleKey, bool enabled, Action? click = null)
    {
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource(styleKey),
            IsEnabled = enabled
        };
        if (click != null)
        {
            btn.Click += (_, e) =>
            {
                // The Click event is marked handled before the action runs, so it does not go on
                // to routed Click handlers further up the tree.
                e.Handled = true;
                click();
            };
        }
        return btn;
    }

    // ── Detail ──────────────────────────────────────────

    private void ShowDetail(string id)
    {
        // An unknown id or a missing store returns without opening the drawer and leaves _detailId
        // as it was.
        var view = _store?.GetView(id);
        if (view == null) return;
        var m = view.Module;
        _detailId = id;
        DetailDrawer.Visibility = Visibility.Visible;

        DetailName.Text = m.Name;
        DetailTagline.Text = m.Tagline;
        var srcLabel = m.Embedded ? "内置" : "可下载";
        // For installed modules, the installed version is shown, falling back to LatestVersion
        // when it is null. Otherwise LatestVersion is shown.
        DetailVersion.Text = view.IsInstalled
            ? $"v{view.InstalledVersion ?? m.LatestVersion} · {srcLabel} · {m.Category}"
            : $"v{m.LatestVersion} · {srcLabel} · {m.Category}";
        DetailDesc.Text = string.IsNullOrWhiteSpace(m.Description) ? m.Tagline : m.Description;

        DetailIconHost.Background = Brush(IconBg(m.HubTab));
        DetailIconHost.Child = new TextBlock
        {
            Text = IconGlyph(m.HubTab),
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = Brush(IconFg(m.HubTab)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        DetailPerms.Children.Clear();
        // Theme brushes are looked up at the application level, with fixed colours used when a key
        // is missing.
        var mutedBrush = TryResBrush("HubFgMuted") ?? Brush("#6B7280");
        var fgBrush = TryResBrush("HubFg") ?? Brush("#C4C9D4");
        // An empty permission list gets a single placeholder line. Otherwise there is one row per
        // permission, using the label from StoreService.PermissionLabel.
        if (m.Permissions.Count == 0)
        {
            DetailPerms.Children.Add(new TextBlock { Text = "无额外权限", Foreground = mutedBrush, FontSize = 12 });
        }
        else
        {
            foreach (var p in m.Permissions)
            {
                DetailPerms.Children.Add(new TextBlock
                {
                    Text = $"✓  {StoreService.PermissionLabel(p)}",
                    Foreground = fgBrush,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }
        }

        // The primary button spans three columns whenever the secondary button is hidden, and one
        // column when the secondary button is shown for an uninstallable module.
        if (m.ComingSoon)
        {
            DetailPrimaryBtn.Content = "即将推出";
            DetailPrimaryBtn.IsEnabled = false;
            DetailSecondaryBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(DetailPrimaryBtn, 3);
            return;
        }

        if (view.IsInstalled)
        {
            DetailPrimaryBtn.Content = "打开";
            DetailPrimaryBtn.IsEnabled = true;
            DetailSecondaryBtn.Visibility = view.CanUninstall ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetColumnSpan(DetailPrimaryBtn, view.CanUninstall ? 1 : 3);
        }
        else
        {
            DetailPrimaryBtn.Content = "安装";
            DetailPrimaryBtn.IsEnabled = true;
            DetailSecondaryBtn.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(DetailPrimaryBtn, 3);
        }
    }

    /// <summary>
    /// Returns null when there is no current Application, the key is missing, the resource is not a
    /// Brush, or the lookup throws.
    /// </summary>
    private static Brush? TryResBrush(string key)
    {
        try
        {
            return System.Windows.Application.Current?.TryFindResource(key) as Brush;
        }
        catch
        {
            return null;
        }
    }

    private void OnDetailPrimary(object sender, RoutedEventArgs e)
    {
        if (_store == null || _detailId == null) return;
        var view = _store.GetView(_detailId);
        if (view == null) return;
        // Installed or built-in modules are opened and the drawer is closed. Otherwise
        // installation is attempted only if the view allows it. A view that fits neither case does
        // nothing.
        if (view.IsInstalled || view.Module.BuiltinTab)
        {
            OpenModuleRequested?.Invoke(view.Module.HubTab);
            CloseDetail();
        }
        else if (view.CanInstall)
        {
            TryInstallModule(view.Module.Id, view.Module.Name);
        }
    }

    private void OnDetailUninstall(object sender, RoutedEventArgs e)
    {
        // Uninstalls the module shown in the drawer. The drawer stays open, and its contents are
        // redrawn only when Refresh runs.
        if (_detailId != null) _store?.Uninstall(_detailId);
    }

    private void OnCloseDetail(object sender, RoutedEventArgs e) => CloseDetail();

    private void OnDrawerBackdropClick(object sender, MouseButtonEventArgs e)
    {
        // Closes only when the click lands on the drawer element itself, not on anything inside
        // it.
        if (e.OriginalSource == DetailDrawer)
            CloseDetail();
    }

    private void OnDrawerContentClick(object sender, MouseButtonEventArgs e)
    {
        // Marks clicks inside the drawer content as handled, so they do not bubble on as unhandled
        // mouse events.
        e.Handled = true;
    }

    /// <summary>
    /// Clearing _detailId also stops Refresh from reopening the drawer.
    /// </summary>
    private void CloseDetail()
    {
        _detailId = null;
        DetailDrawer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Walks up the visual parents from start and returns the first element of type T, or null when
    /// the root is passed without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        while (start != null)
        {
            if (start is T hit) return hit;
            start = System.Windows.Media.VisualTreeHelper.GetParent(start);
        }
        return null;
    }

    /// <summary>
    /// Parses a colour string into a frozen SolidColorBrush, so each call returns a new immutable
    /// brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }
}
