/*
 * Shows a pool of accounts held by a pool service as a stack of cards, with a header for
 * connection status, a relay banner and an add form. Nothing renders until Attach supplies the
 * pool; every handler that touches the pool checks for null first. Refresh runs on Attach, on each
 * Changed event from the pool or the relay, and on demand. Each Refresh rebuilds the whole card
 * list from the pool's settings, so cards keep no state of their own. Buttons on the cards and in
 * the header call the pool, and the panel repaints from the same settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// Codex 号池原生面板。
/// </summary>
public partial class CodexPanel : UserControl
{
    /// <summary>
    /// Source of settings and accounts. It stays null until Attach, and handlers return early while
    /// it is null.
    /// </summary>
    private PelreLin.Desktop.Services.CodexPoolService? _pool;
    private PelreLin.Desktop.Services.RelayService? _relay;

    public CodexPanel()
    {
        InitializeComponent();
    }

    public void Attach(PelreLin.Desktop.Services.CodexPoolService pool, PelreLin.Desktop.Services.RelayService? relay = null)
    {
        // Unhooks the previous services before swapping them. A second Attach with the same pool
        // therefore still leaves exactly one Refresh subscription.
        if (_pool is not null) _pool.Changed -= Refresh;
        if (_relay is not null) _relay.Changed -= Refresh;
        _pool = pool;
        _relay = relay;
        _pool.Changed += Refresh;
        if (_relay is not null) _relay.Changed += Refresh;
        // Renders once right away, because Changed only reports later changes.
        Refresh();
    }

    // ---------------- 渲染 ----------------

    private void Refresh()
    {
        if (_pool is null) return;
        var s = _pool.Settings;
        bool connected = s.Connected;
        int count = s.Accounts.Count;

        AccountCountText.Text = $"{count} 个账号";
        ListCountText.Text = count.ToString();
        EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 状态胶囊
        StatusText.Text = connected ? "已连接" : "未连接";
        // The theme reference is set again on every pass, and a green local value then replaces it
        // when connected. After a disconnect the text follows the theme again.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "HubFgStrong");
        if (connected) StatusText.Foreground = Brush("#059669");
        StatusDot.Fill = Brush(connected ? "#10B981" : "#6B7280");
        StatusUrl.Text = $"http://127.0.0.1:{s.ProxyPort}/v1";
        // Hides the detail line when it would only repeat the status label. For example, "未连接"
        // becomes empty, while any other non-blank status text is shown.
        StatusDetail.Text = string.IsNullOrWhiteSpace(s.StatusText) || s.StatusText == "未连接" || s.StatusText == "已连接"
            ? string.Empty
            : s.StatusText;
        ConnectBtn.Content = connected ? "断开" : "一键连接";
        ConnectBtn.Style = (Style)FindResource(connected ? "CodexBtn" : "CodexBtnPrimary");
        HeaderCard.BorderBrush = Brush(connected ? "#52059669" : "#3D059669");
        HeaderCard.SetResourceReference(Border.BackgroundProperty, "HubCardBg");

        // The banner is shown only when a relay is attached and reports IsConnected; a null relay
        // collapses it.
        RelayBanner.Visibility = _relay?.IsConnected == true ? Visibility.Visible : Visibility.Collapsed;

        // Full rebuild: the old cards are dropped and one card is made per account in settings
        // order.
        ListHost.Children.Clear();
        foreach (var a in s.Accounts)
            ListHost.Children.Add(BuildAccountCard(a, s));

        SyncPlaceholders();
    }

    private Border BuildAccountCard(CodexAccount a, CodexPoolSettings s)
    {
        // The card whose Id matches ActiveAccountId is drawn as current and gets no "设为当前" button.
        bool active = a.Id == s.ActiveAccountId;

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = (Brush)FindResource(active ? "HubCardHoverBg" : "HubCardBg")
        };
        // Same pattern as the status text: a theme border by default, replaced by a local brush on
        // the active card.
        card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");
        if (active) card.BorderBrush = Brush("#59059669");

        var stack = new StackPanel();

        // ---- 顶行（DockPanel：复选框固定 Dock=Left 最左；“设为当前”固定 Dock=Right 最右）----
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        // 1) "设为当前"按钮（Dock=Right，当前账号不显示；与选择框啥也没关系，纯切换状态）
        if (!active)
        {
            var btnActivate = MakeAction("设为当前", "CodexBtnSm", () =>
            {
                if (_pool is null) return;
                // The active id is written straight into the shared settings before Upsert runs,
                // so Upsert sees the new id.
                _pool.Settings.ActiveAccountId = a.Id;
                _pool.Upsert(a);
            });
            btnActivate.Margin = new Thickness(8, 0, 0, 0);
            // The right-docked and left-docked children must be added before textStack. DockPanel
            // gives its last child the remaining space, which keeps the alias text filling the
            // middle.
            DockPanel.SetDock(btnActivate, Dock.Right);
            top.Children.Add(btnActivate);
        }

        // 2) 选择框（Dock=Left = 最左，批量选择暂未接入）
        var check = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 8, 0),
            IsEnabled = false,
            ToolTip = "批量选择后续接入"
        };
        DockPanel.SetDock(check, Dock.Left);
        top.Children.Add(check);

        // 3) 别名泡（DockPanel 填充：等宽药丸 + 当前 + 备注标签 + 完整邮箱）
        var textStack = new StackPanel();
        var aliasRow = new WrapPanel();
        aliasRow.Children.Add(new TextBlock
        {
            Text = AliasOf(a),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("HubFgStrong"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 2)
        });
        if (active) aliasRow.Children.Add(TagChip("当前", "#29059669", "#6EE7B7"));
        if (!string.IsNullOrWhiteSpace(a.Note))
            aliasRow.Children.Add(TagChip(a.Note.Trim(), "#286366F1", "#C7D2FE"));
        textStack.Children.Add(aliasRow);
        textStack.Children.Add(new TextBlock
        {
            Text = a.Email,
            FontSize = 11,
            Foreground = (Brush)FindResource("HubFgMuted"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        top.Children.Add(textStack);
        stack.Children.Add(top);

        // ---- 额度区：5 小时 + 周额度参照图样式（恒以 “—”/灰色安全占位，保证版式固定）----
        var quota = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 8) };
        // Both cells are built with "—" and percent 0, so only the grey track is drawn and the
        // layout stays fixed.
        quota.Children.Add(BuildQuotaCell("5 小时", "—", 0));
        quota.Children.Add(BuildQuotaCell("周额度", "—", 0));
        stack.Children.Add(quota);

        // 4) 操作区（卡片底部；Wrap 排布，空间不足时自动下折）
        var actions = new WrapPanel();
        // Local helper that adds a button with a trailing gap. The last button passes 0 so nothing
        // hangs off the row end.
        void AddAction(string label, string style, Action click, double right = 6)
        {
            var b = MakeAction(label, style, click);
            b.Margin = new Thickness(0, 0, right, 4);
            actions.Children.Add(b);
        }
        AddAction("刷新额度", "CodexBtnSm", () => ShowStub("刷新额度"), 6);
        AddAction("导出", "CodexBtnSm", () => ShowStub("导出账号"), 6);
        AddAction("重登", "CodexBtnSm", () => ShowStub("重登"), 6);
        // Removes the account by Id straight away, with no confirmation step.
        AddAction("删除", "CodexBtnDanger", () => _pool?.Remove(a.Id), 0);
        stack.Children.Add(actions);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Builds one quota column with the name on the left and the remaining text docked right. Below
    /// them is a 4-pixel track bar.
    /// </summary>
    private Border BuildQuotaCell(string name, string remain, double percent)
    {
        var rowStack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

        var labelRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var remainText = new TextBlock
        {
            Text = remain,
            FontSize = 10,
            Foreground = (Brush)FindResource("HubFgMuted")
        };
        DockPanel.SetDock(remainText, Dock.Right);
        labelRow.Children.Add(remainText);
        labelRow.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("HubFg")
        });
        rowStack.Children.Add(labelRow);

        // 额度进度条（纯 WPF：占位条 + 进度条，恒以安全占位 percent=0 起步）
        var barHost = new Grid { Height = 4 };
        barHost.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Background = Brush("#334155")
        });
        // The fill is added only for a positive percent. It is clamped to 0–100 and scaled to 140
        // px, so 50 gives 70 px and 150 gives 140 px.
        if (percent > 0)
        {
            barHost.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(999),
                Background = Brush("#10B981"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Clamp(percent, 0, 100) / 100 * 140
            });
        }
        rowStack.Children.Add(barHost);

        return new Border { Child = rowStack };
    }

    /// <summary>
    /// Small rounded label for tags such as "当前" or the note. It takes the background and text
    /// colours as hex strings.
    /// </summary>
    private static Border TagChip(string text, string bg, string fg)
    {
        return new Border
        {
            Background = Brush(bg),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(fg)
            }
        };
    }

    private Button MakeAction(string label, string styleKey, Action onClick)
    {
        // The style key must exist in the resources, because FindResource throws when it is
        // missing.
        var b = new Button { Content = label, Style = (Style)FindResource(styleKey) };
        b.Click += (_, _) => onClick();
        return b;
    }

    private static void ShowStub(string feature)
    {
        // Shows a short toast naming the feature, so these buttons give feedback without touching
        // the pool.
        GlassChrome.Toast($"{feature}将在后续版本接入。", null, 2200);
    }

    /// <summary>从邮箱取 @ 前缀作别名（无邮箱回 “未命名”）。</summary>
    private static string AliasOf(CodexAccount a)
    {
        // Trims the email and takes the part before the first '@'. "dev@host" gives "dev". "@host"
        // has at = 0, so it is returned whole. A blank email gives "未命名".
        var e = a.Email.Trim();
        int at = e.IndexOf('@');
        if (at > 0) return e[..at];
        return string.IsNullOrWhiteSpace(e) ? "未命名" : e;
    }

    /// <summary>
    /// Parses a hex colour string such as "#10B981", or an eight-digit form with alpha, through a
    /// new BrushConverter on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

    // ---------------- 事件 ----------------

    private void OnToggleAdd(object sender, RoutedEventArgs e)
    {
        // Toggles the add form and moves focus to the email box only when the form opens.
        bool show = AddPanel.Visibility != Visibility.Visible;
        AddPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) EmailBox.Focus();
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

    private void OnImportStub(object sender, RoutedEventArgs e) => ShowStub("导入");

    private void OnExportStub(object sender, RoutedEventArgs e) => ShowStub("导出全部");

    /// <summary>
    /// Both input boxes share this handler, so each keystroke refreshes both placeholders.
    /// </summary>
    private void OnFieldTextChanged(object sender, TextChangedEventArgs e) => SyncPlaceholders();

    private void SyncPlaceholders()
    {
        EmailPlaceholder.Visibility = string.IsNullOrEmpty(EmailBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        NotePlaceholder.Visibility = string.IsNullOrEmpty(NoteBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only email is ignored, and the form stays open with its text.
        if (_pool is null || string.IsNullOrWhiteSpace(EmailBox.Text)) return;
        var a = new CodexAccount { Email = EmailBox.Text.Trim(), Note = NoteBox.Text.Trim() };
        _pool.Upsert(a);
        EmailBox.Clear();
        NoteBox.Clear();
        // Placeholders are synced explicitly after clearing so they match the now-empty boxes.
        SyncPlaceholders();
        AddPanel.Visibility = Visibility.Collapsed;
    }

    private void OnConnectToggle(object sender, RoutedEventArgs e)
    {
        if (_pool is null) return;
        if (_pool.Settings.Connected)
        {
            // Shows the detail string returned by the pool right away. A later Refresh resets
            // StatusDetail from the settings' StatusText.
            var (_, detail) = _pool.Disconnect();
            StatusDetail.Text = detail;
        }
        else
        {
            // The relay is passed through as is, even when none was attached.
            var (_, detail) = _pool.Connect(_relay);
            StatusDetail.Text = detail;
        }
    }

    private void OnOpenConfig(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks the click handled so it does not bubble to parent mouse handlers.
        e.Handled = true;
        _pool?.OpenConfig();
    }
}
