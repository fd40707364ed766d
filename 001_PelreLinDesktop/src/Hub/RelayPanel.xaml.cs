/*
 * Builds, entirely in code, the relay panel's list of gateway profiles from an attached
 * RelayService, and writes the user's form edits back into that service. Refresh runs on every
 * Changed event: it restyles the header card, sets the pool banner, then calls RebuildList, which
 * discards all item elements and rebuilds them through BuildItem, BuildExpandedBody,
 * BuildKeyField, BuildQuotaCard and BuildFeedback. Because each rebuild throws away the text
 * boxes, handlers call PushActiveFields, or CaptureKey for the key draft, before any action that
 * can trigger a rebuild. Panel state that survives rebuilds lives in the fields _keyVisible,
 * _draftKey and _quotaRefreshingId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PelreLin.Desktop.Services;
using Path = System.Windows.Shapes.Path;

namespace PelreLin.Desktop.Hub
{
    /// <summary>
    /// 仪表盘右栏「中转站」面板：mac 级中转站方案 — 仅一键写入，不提供备份/恢复/导入终端。
    /// 网关折叠列表 + 网关状态卡 + 清爽测试区 + 一键连接 Codex（MacRelayPanel）+ 底部横条测试结果。
    /// </summary>
    public partial class RelayPanel : UserControl
    {
        /// <summary>
        /// The service this panel mirrors; null until Attach is called, and every handler returns
        /// early while it is null.
        /// </summary>
        private RelayService? _relay;
        /// <summary>
        /// Set for the duration of Refresh. OnFieldChanged, OnPasswordChanged and PushActiveFields
        /// all return immediately while it is true.
        /// </summary>
        private bool _syncing;          // 刷新字段期间抑制回写
        /// <summary>
        /// Chooses between a plain TextBox and a masked PasswordBox for the expanded item's key. It
        /// resets to false whenever the expanded item changes or a profile is added.
        /// </summary>
        private bool _keyVisible;       // API Key 眼睛切换
        /// <summary>
        /// The key text last read from the form. When it is non-empty it is shown instead of
        /// profile.ApiKey, so toggling the eye does not lose typing. An empty draft falls back to
        /// the stored key.
        /// </summary>
        private string _draftKey = "";  // 显示密文时保留按键草稿
        /// <summary>
        /// Id of the profile whose quota refresh is in flight, or null. BuildQuotaCard uses it to
        /// disable that profile's refresh button and relabel it.
        /// </summary>
        private string? _quotaRefreshingId;

        public RelayPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be called again with another service. The old subscription is removed first, so
        /// Refresh is never wired twice. The trailing Refresh paints the current state immediately
        /// instead of waiting for the next Changed event.
        /// </summary>
        public void Attach(RelayService relay)
        {
            if (_relay != null)
            {
                _relay.Changed -= Refresh;
            }

            _relay = relay;
            _relay.Changed += Refresh;
            Refresh();
        }

        /// <summary>
        /// Runs on each Changed event from the service and also from Attach. With no service
        /// attached it changes nothing.
        /// </summary>
        private void Refresh()
        {
            if (_relay == null)
            {
                return;
            }

            // Suppresses write-back while the list is rebuilt. This stops the rebuilt controls
            // from echoing their initial values into the service.
            _syncing = true;

            bool connected = _relay.IsConnected;
            StatusDot.Fill = Brush(connected ? "#10B981" : "#9CA3AF");
            StatusText.Text = connected ? "Codex 已连接" : "Codex 未连接";
            if (connected)
            {
                // The connected profile is looked up by ConnectedId. If it is no longer in
                // Profiles, the line falls back to a plain connected label rather than failing.
                var connectedProfile = _relay.Profiles.FirstOrDefault(p => p.Id == _relay.ConnectedId);
                StatusUrl.Text = connectedProfile != null
                    ? connectedProfile.Name + " · " + connectedProfile.BaseUrl
                    : "已连接";

                // 同步 mac .sync-card 的 --success 主题：边框 #3810B981、底 #0F10B981
                HeaderCard.BorderBrush = Brush("#3810B981");
                // The green values are #AARRGGBB: the border uses alpha 0x38 and the background
                // 0x0F over the same base colour.
                HeaderCard.Background = Brush("#0F10B981");
                // 同步 mac .sync-card-icon 的绿色调
                HeroIconBg.Background = Brush("#2410B981");
                HeroIconStroke.Stroke = Brush("#059669");
            }
            else
            {
                // In the disconnected branch the card brushes go back to theme resources through
                // SetResourceReference. This replaces the fixed green brushes set by the connected
                // branch and lets the card follow theme changes again.
                StatusUrl.Text = "在下方展开网关配置后，先测试再连接";

                // 恢复默认样式
                HeaderCard.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");
                HeaderCard.SetResourceReference(Border.BackgroundProperty, "HubCardBg");
                // 恢复 mac 默认图标色调
                HeroIconBg.Background = Brush("#24F59E0B");
                HeroIconStroke.Stroke = Brush("#D97706");
            }

            // 号池占用横条：号池连着、而中转站还没点亮时才显示
            PoolBanner.Visibility = _relay.IsPoolConnected() && !connected
                ? Visibility.Visible : Visibility.Collapsed;

            // The list is rebuilt last, while _syncing is still true, so the new controls get
            // their values without writing anything back.
            RebuildList();
            _syncing = false;
        }

        // ===== 配置列表 =====
        private void RebuildList()
        {
            if (_relay == null)
            {
                return;
            }

            // Every item element is discarded, including any text box the user is typing in. This
            // is why edits must be pushed to the service before anything that triggers a rebuild.
            ProfileHost.Children.Clear();
            foreach (RelayProfile profile in _relay.Profiles)
            {
                ProfileHost.Children.Add(BuildItem(profile));
            }
        }

        /// <summary>
        /// 网关列表项。展开项内嵌配置表单 + 测试操作 + 测试结果横条。
        /// 展开的项全程就地编辑，只有测试结果行会根据状态实时刷新。
        /// </summary>
        private Border BuildItem(RelayProfile profile)
        {
            // Only the service's ActiveId profile is drawn expanded with the form, so at most one
            // item has input fields at a time. PushActiveFields and CaptureKey depend on that.
            bool expanded = _relay != null && profile.Id == _relay.ActiveId;
            bool isConnected = _relay != null && profile.Id == _relay.ConnectedId;

            // Tag holds the profile id. PushActiveFields matches it against ActiveId to find the
            // expanded item's fields.
            var item = new Border
            {
                Style = (Style)FindResource("HubCard"),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Tag = profile.Id
            };
            if (expanded)
            {
                item.SetResourceReference(Border.BorderBrushProperty, "HubStoreSubtabActiveBorder");
            }

            var wrap = new StackPanel();

            // --- 可点击头部（点击收起/展开）---
            var header = new DockPanel();
            // The delete button exists only while there is more than one profile, so the list can
            // never be emptied from this panel.
            if (_relay != null && _relay.Profiles.Count > 1)
            {
                var deleteButton = new Button
                {
                    Content = CreateStrokeIcon("M3,6 h18 M8,6 V4 h8 v2 M19,6 l-1,14 H6 L5,6 M10,11 v6 M14,11 v6", 14),
                    ToolTip = "删除",
                    Tag = profile.Id,
                    Width = 34,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                deleteButton.SetResourceReference(Control.ForegroundProperty, "HubFgMuted");
                // The delete button is docked right and added first, so the open button that
                // follows fills the remaining width of the header.
                DockPanel.SetDock(deleteButton, Dock.Right);
                deleteButton.Click += OnDeleteClick;
                header.Children.Add(deleteButton);
            }

            var openButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 9, 8, 9),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = profile.Id
            };
            // Clicking anywhere on the header text or chevron toggles this profile through
            // OnOpenClick, which reads the id from Tag.
            openButton.Click += OnOpenClick;

            var textStack = new StackPanel();
            var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            title.Children.Add(Themed(
                string.IsNullOrWhiteSpace(profile.Name) ? "未命名" : profile.Name,
                12, FontWeights.SemiBold, "HubFgStrong"));
            // The connected chip takes precedence. The tested chip appears only on collapsed
            // items, because an expanded item shows the test result in its feedback strip instead.
            if (isConnected)
            {
                title.Children.Add(TagChip("已连接", "#059669"));
            }
            else if (!expanded && profile.LastTestOk)
            {
                title.Children.Add(TagChip("已测试", "#059669"));
            }

            textStack.Children.Add(title);
            textStack.Children.Add(Themed(
                string.IsNullOrWhiteSpace(profile.BaseUrl) ? "未填写 Base URL" : profile.BaseUrl,
                10, FontWeights.Normal, "HubFgMuted",
                new Thickness(0, 2, 0, 0)));

            var headerContent = new DockPanel();
            // The chevron's path draws a downward V. Rotating it 180 degrees turns it upward to
            // mark an expanded item.
            var chevron = CreateStrokeIcon("M6,9 l6,6 l6,-6", 14);
            chevron.Margin = new Thickness(6, 0, 2, 0);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            if (expanded)
            {
                chevron.LayoutTransform = new RotateTransform(180);
                // A resource reference set on Stroke replaces the Foreground binding that
                // CreateStrokeIcon put there, so the chevron uses its own theme colour, not the
                // button's.
                chevron.SetResourceReference(Shape.StrokeProperty, "HubNavActiveFg");
            }
            else
            {
                chevron.SetResourceReference(Shape.StrokeProperty, "HubFgMuted");
            }

            DockPanel.SetDock(chevron, Dock.Right);
            headerContent.Children.Add(chevron);
            headerContent.Children.Add(textStack);
            openButton.Content = headerContent;
            header.Children.Add(openButton);

            var headerRow = new Border { Child = header };
            if (expanded)
            {
                headerRow.SetResourceReference(Border.BackgroundProperty, "HubNavActiveBg");
            }
            else
            {
                headerRow.Background = Brushes.Transparent;
            }

            wrap.Children.Add(headerRow);

            if (expanded)
            {
                var divider = new Border
                {
                    Height = 1,
                    Margin = new Thickness(0)
                };
                divider.SetResourceReference(Border.BackgroundProperty, "HubCardBorder");
                wrap.Children.Add(divider);

                // The form body and its divider are built only for the expanded item. Collapsed
                // items hold nothing but the header row.
                wrap.Children.Add(BuildExpandedBody(profile, isConnected));
            }

            item.Child = wrap;
            return item;
        }

        /// <summary>
        /// 展开项主体：名称/URL/Key 表单 + 额度卡 + 测试/一键写入操作行 + 测试结果横条
        /// （对应 mac 的 config fields / quota card / HubActionsRow / HubFeedbackStrip）。
        /// </summary>
        private FrameworkElement BuildExpandedBody(RelayProfile profile, bool isConnected)
        {
            // The body is stacked in a fixed order: name, URL, key, quota card, divider, action
            // row, then feedback.
            var body = new StackPanel
            {
                Margin = new Thickness(10, 10, 10, 10)
            };

            body.Children.Add(FieldLabel("名称"));
            // The tags "name" and "url" are the keys PushActiveFields switches on. Renaming one
            // here without changing it there stops that field from being saved.
            body.Children.Add(MakeField(profile.Name, "name"));

            body.Children.Add(FieldLabel("Base URL（需含 /v1）"));
            body.Children.Add(MakeField(profile.BaseUrl, "url", "https://你的域名/v1"));

            body.Children.Add(FieldLabel("API Key / 令牌"));
            body.Children.Add(BuildKeyField(profile));

            body.Children.Add(BuildQuotaCard(profile));

            // --- 测试 / 连接操作行 ---
            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 12, 0, 12)
            };
            divider.SetResourceReference(Border.BackgroundProperty, "HubCardBorder");
            body.Children.Add(divider);

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            // Columns are 1*, 8 px and 1.35*. The test button gets 1/2.35, about 43% of the width
            // left after the gap, and the connect button gets about 57%.
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });

            var testButton = new Button
            {
                Content = "测试网关",
                Style = (Style)FindResource("RelayTestBtn")
            };
            testButton.Click += OnTest;
            Grid.SetColumn(testButton, 0);

            var connectButton = new Button
            {
                Content = isConnected ? "断开连接" : "一键连接 Codex",
                Style = (Style)FindResource(isConnected ? "RelayTestBtn" : "RelayConnectBtn")
            };
            // The handler uses the isConnected value captured when this item was built. The button
            // therefore acts on the state at the last rebuild: it disconnects if the item was
            // drawn connected, and connects otherwise.
            connectButton.Click += (_, _) =>
            {
                if (isConnected)
                {
                    OnDisconnect(connectButton, new RoutedEventArgs());
                }
                else
                {
                    OnConnect(connectButton, new RoutedEventArgs());
                }
            };
            Grid.SetColumn(connectButton, 2);

            actions.Children.Add(testButton);
            actions.Children.Add(connectButton);
            body.Children.Add(actions);

            body.Children.Add(BuildFeedback(profile, isConnected));
            return body;
        }

        /// <summary>带眼睛显示/隐藏的 API Key 输入框（PasswordBox ↔ TextBox 切换）。</summary>
        private Border BuildKeyField(RelayProfile profile)
        {
            var wrapper = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 10)
            };
            wrapper.SetResourceReference(Border.BackgroundProperty, "HubInputBg");
            wrapper.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");

            var dock = new DockPanel();

            // The eye icon and tooltip describe what a click will do, based on the current
            // _keyVisible value.
            var eyeButton = new Button
            {
                Content = CreateEyeIcon(_keyVisible),
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = _keyVisible ? "隐藏" : "显示"
            };
            eyeButton.SetResourceReference(Control.ForegroundProperty, "HubFgMuted");
            DockPanel.SetDock(eyeButton, Dock.Right);
            // The typed key is captured before the flip because RebuildList destroys the current
            // box. The new box then starts from _draftKey.
            eyeButton.Click += (_, _) =>
            {
                CaptureKey();
                _keyVisible = !_keyVisible;
                RebuildList();
            };
            dock.Children.Add(eyeButton);

            if (_keyVisible)
            {
                // Tag "keyText" identifies this box to PushActiveFields and CaptureKey. Text is
                // set in the initializer, before TextChanged is hooked, so the initial fill raises
                // no write-back.
                var box = new TextBox
                {
                    Text = string.IsNullOrEmpty(_draftKey) ? profile.ApiKey : _draftKey,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(8, 5, 4, 5),
                    FontSize = 12,
                    MinHeight = 0,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = "keyText"
                };
                box.SetResourceReference(Control.ForegroundProperty, "HubFgStrong");
                box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "HubFgStrong");
                box.TextChanged += OnFieldChanged;
                dock.Children.Add(box);
            }
            else
            {
                // The masked box is found by type, not by its "key" tag, in PushActiveFields and
                // CaptureKey.
                var box = new PasswordBox
                {
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(8, 5, 4, 5),
                    FontSize = 12,
                    Tag = "key"
                };
                box.SetResourceReference(Control.ForegroundProperty, "HubFgStrong");
                // Password is assigned before PasswordChanged is subscribed, so filling the box
                // does not call OnPasswordChanged.
                box.Password = string.IsNullOrEmpty(_draftKey) ? profile.ApiKey : _draftKey;
                box.PasswordChanged += OnPasswordChanged;
                dock.Children.Add(box);
            }

            wrapper.Child = dock;
            return wrapper;
        }

        private Border BuildQuotaCard(RelayProfile profile)
        {
            var wrapper = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 11, 12, 11),
                BorderThickness = new Thickness(1)
            };
            wrapper.SetResourceReference(Border.BackgroundProperty, "HubInputBg");
            wrapper.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");

            var stack = new StackPanel();

            var header = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            // While this profile's refresh is running, the button is disabled and relabelled. This
            // blocks a second concurrent refresh of the same profile from the UI.
            var refreshButton = new Button
            {
                Content = _quotaRefreshingId == profile.Id ? "刷新中..." : "刷新额度",
                Style = (Style)FindResource("RelayTestBtn"),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 10,
                MinHeight = 0,
                IsEnabled = _quotaRefreshingId != profile.Id
            };
            DockPanel.SetDock(refreshButton, Dock.Right);
            // The handler captures profile.Id rather than the profile object. RefreshQuotaAsync
            // works by id, so it still targets the right profile after rebuilds.
            refreshButton.Click += async (_, _) => await RefreshQuotaAsync(profile.Id);
            header.Children.Add(refreshButton);

            header.Children.Add(Themed("账户额度", 11, FontWeights.SemiBold, "HubFgMuted"));
            stack.Children.Add(header);

            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(QuotaMetric("剩余", profile.QuotaAvailableText, "#34D399", 0));
            grid.Children.Add(QuotaMetric("已用", profile.QuotaUsedText, "#94A3B8", 1));
            grid.Children.Add(QuotaMetric("总计", profile.QuotaTotalText, null, 2));
            stack.Children.Add(grid);

            // QuotaPercent is the remaining share and is clamped to 0–100. Used is the complement.
            // Example: 30 gives 30% remaining and 70% used, with yellow because 30 is below 45 but
            // at least 20. A value of 150 clamps to 100 remaining and 0 used.
            double remainingPercent = Math.Clamp(profile.QuotaPercent, 0, 100);
            double usedPercent = Math.Clamp(100 - remainingPercent, 0, 100);
            string remainingColor = remainingPercent >= 45
                ? "#34D399"
                : (remainingPercent >= 20 ? "#EAB308" : "#F87171");

            var percentRow = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 6)
            };
            var percentText = new TextBlock
            {
                Text = $"{remainingPercent:0}% 剩余",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(remainingColor)
            };
            DockPanel.SetDock(percentText, Dock.Right);
            percentRow.Children.Add(percentText);
            percentRow.Children.Add(Themed(
                $"已用 {usedPercent:0}%", 10, FontWeights.Normal, "HubFgMuted"));
            stack.Children.Add(percentRow);

            // Track and fill share one grid cell, so the fill is drawn over the rounded track.
            // ClipToBounds keeps the segments inside the 6 px height.
            var progress = new Grid
            {
                Height = 6,
                ClipToBounds = true
            };
            var progressTrack = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3)
            };
            progressTrack.SetResourceReference(Border.BackgroundProperty, "HubProgressTrack");

            var progressFill = new Grid
            {
                Height = 6
            };
            // The two columns are star-sized by the used and remaining percentages. A zero share
            // becomes a 0-pixel column, because a zero star weight is avoided. With 70/30 the used
            // segment takes 70% of the bar width.
            progressFill.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = usedPercent <= 0 ? new GridLength(0, GridUnitType.Pixel) : new GridLength(usedPercent, GridUnitType.Star)
            });
            progressFill.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = remainingPercent <= 0 ? new GridLength(0, GridUnitType.Pixel) : new GridLength(remainingPercent, GridUnitType.Star)
            });

            var usedSegment = new Border
            {
                Height = 6,
                Background = Brush("#3F4B5C"),
                CornerRadius = remainingPercent <= 0 ? new CornerRadius(3) : new CornerRadius(3, 0, 0, 3),
                ToolTip = $"已用 {usedPercent:0}% · {profile.QuotaUsedText}"
            };
            var remainingSegment = new Border
            {
                Height = 6,
                Background = Brush(remainingColor),
                CornerRadius = usedPercent <= 0 ? new CornerRadius(3) : new CornerRadius(0, 3, 3, 0),
                ToolTip = $"剩余 {remainingPercent:0}% · {profile.QuotaAvailableText}"
            };
            Grid.SetColumn(usedSegment, 0);
            Grid.SetColumn(remainingSegment, 1);
            // Zero-width segments are not added at all, so a 0% share leaves no stray rounded
            // sliver.
            if (usedPercent > 0)
            {
                progressFill.Children.Add(usedSegment);
            }

            if (remainingPercent > 0)
            {
                progressFill.Children.Add(remainingSegment);
            }

            progress.Children.Add(progressTrack);
            progress.Children.Add(progressFill);

            stack.Children.Add(progress);

            // QuotaOk only picks the colour of the message line: muted when true, danger when
            // false. The line is omitted when there is no message.
            if (!string.IsNullOrWhiteSpace(profile.QuotaMessage))
            {
                stack.Children.Add(Themed(
                    profile.QuotaMessage,
                    10,
                    FontWeights.Normal,
                    profile.QuotaOk ? "HubFgMuted" : "HubDanger",
                    new Thickness(0, 8, 0, 0)));
            }

            wrapper.Child = stack;
            return wrapper;
        }

        /// <summary>
        /// Builds one labelled value cell for the quota grid. A blank value shows an em dash, and a
        /// null colour falls back to the theme's strong foreground.
        /// </summary>
        private FrameworkElement QuotaMetric(string label, string value, string? valueHex, int column)
        {
            // Outer cells get no outer margin. Column 0 gets 0 left and 4 right, column 1 gets 4
            // on both sides, and column 2 gets 4 left and 0 right, so the three cells keep equal 8
            // px gaps.
            var item = new StackPanel
            {
                Margin = new Thickness(column == 0 ? 0 : 4, 0, column == 2 ? 0 : 4, 0)
            };
            item.Children.Add(Themed(label, 10, FontWeights.Normal, "HubFgMuted"));
            var valueText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 3, 0, 0)
            };
            if (string.IsNullOrWhiteSpace(valueHex))
            {
                valueText.SetResourceReference(TextBlock.ForegroundProperty, "HubFgStrong");
            }
            else
            {
                valueText.Foreground = Brush(valueHex);
            }

            item.Children.Add(valueText);
            Grid.SetColumn(item, column);
            return item;
        }

        /// <summary>测试结论横条（HubFeedback 样式）+ 就绪状态行 HubStatusStrip。</summary>
        private FrameworkElement BuildFeedback(RelayProfile profile, bool isConnected)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            // The result strip appears after a successful test, or whenever a failure message
            // exists. A profile that has never been tested has neither, so only the status line
            // below is shown.
            if (profile.LastTestOk || !string.IsNullOrWhiteSpace(profile.LastTestMessage))
            {
                // On success the text is built from the test numbers. For example, 12 models at
                // 340 ms on an unconnected profile gives the pass text with "12 个模型 · 340ms" plus
                // the one-click-connect hint. On failure LastTestMessage is shown as it stands.
                string message = profile.LastTestOk
                    ? $"网关测试通过 · {profile.LastModelCount} 个模型 · {profile.LastLatencyMs}ms" +
                      (isConnected ? "" : " · 可一键连接写入终端")
                    : profile.LastTestMessage;
                var feedback = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(9, 7, 9, 7),
                    Margin = new Thickness(0, 0, 0, 6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Brush(profile.LastTestOk ? "#4834C759" : "#48EF4444"),
                    Background = Brush(profile.LastTestOk ? "#1A22C55E" : "#1AEF4444"),
                    Child = new TextBlock
                    {
                        Text = message,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brush(profile.LastTestOk ? "#16A34A" : "#DC2626")
                    }
                };
                stack.Children.Add(feedback);
            }

            // Without a LastTestAt timestamp the line shows a dashed time placeholder and a
            // prompt. Otherwise it shows the bracketed timestamp followed by the last message.
            string statusText = string.IsNullOrWhiteSpace(profile.LastTestAt)
                ? "[--:--:--] 填好网关信息后点击“测试网关”"
                : "[" + profile.LastTestAt + "] " + profile.LastTestMessage;
            var status = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(1),
                Child = Themed(statusText, 10, FontWeights.Normal, "HubFgMuted")
            };
            status.SetResourceReference(Border.BackgroundProperty, "HubInputBg");
            status.SetResourceReference(Border.BorderBrushProperty, "HubCardBorder");
            // Themed sets NoWrap with an ellipsis, so wrapping is turned back on here for a
            // possibly long message. The font family string lists fallbacks that WPF tries in
            // order.
            var statusTextBlock = (TextBlock)status.Child;
            statusTextBlock.FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace");
            statusTextBlock.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(status);

            return stack;
        }

        /// <summary>
        /// Creates a form text box whose Tag names the profile field it edits. The placeholder is
        /// shown only as a tooltip. Text is set before TextChanged is hooked, so creation raises no
        /// write-back.
        /// </summary>
        private TextBox MakeField(string text, string tag, string? placeholder = null)
        {
            var box = new TextBox
            {
                Style = (Style)FindResource("RelayTextBox"),
                Text = text,
                Margin = new Thickness(0, 0, 0, 10),
                Tag = tag
            };
            if (!string.IsNullOrWhiteSpace(placeholder))
            {
                box.ToolTip = placeholder;
            }

            box.TextChanged += OnFieldChanged;
            return box;
        }

        /// <summary>
        /// Draws a line icon from path markup, scaled uniformly into a size×size square with round
        /// caps and joins. Geometry.Parse throws on malformed markup.
        /// </summary>
        private static Path CreateStrokeIcon(string data, double size)
        {
            var icon = new Path
            {
                Data = Geometry.Parse(data),
                StrokeThickness = 1.75,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = null,
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Stroke is bound to the Foreground of the nearest Control ancestor. The icon
            // therefore takes the colour of the button that hosts it, such as the muted brush set
            // on the delete and eye buttons.
            icon.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1)
            });
            return icon;
        }

        private static FrameworkElement CreateEyeIcon(bool keyVisible)
        {
            // The first path is the crossed-out eye and the second the open eye, chosen by whether
            // the key is currently shown.
            string data = keyVisible
                ? "M3,3 L21,21 M9.88,9.88 A3,3 0 0 0 14.12,14.12 M10.73,5.08 A10.43,10.43 0 0 1 22,12 A10.43,10.43 0 0 1 17.57,17.57 M6.61,6.61 A10.43,10.43 0 0 0 2,12 A10.43,10.43 0 0 0 12,19.5 A10.43,10.43 0 0 0 15.5,18.94"
                : "M1,12 C1,12 5,4.5 12,4.5 C19,4.5 23,12 23,12 C23,12 19,19.5 12,19.5 C5,19.5 1,12 1,12 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z";
            return CreateStrokeIcon(data, 16);
        }

        // ===== 事件 =====
        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            if (_relay == null || sender is not Button button || button.Tag is not string id)
            {
                return;
            }

            // mac 行为：切换前先回写当前展开项的表单，再切换展开状态
            PushActiveFields();
            // The key visibility and the draft are reset so the next expanded profile starts
            // masked. Otherwise it could show a key typed for a different profile.
            _keyVisible = false;
            _draftKey = "";
            _relay.ToggleActive(id);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            if (_relay == null || sender is not Button button || button.Tag is not string id)
            {
                return;
            }

            // The profile is looked up again by id because the Tag may refer to a profile that is
            // no longer in the list. In that case nothing happens.
            var profile = _relay.Profiles.FirstOrDefault(x => x.Id == id);
            if (profile == null)
            {
                return;
            }

            // Deletion goes ahead only when the user confirms in a dialog that names the profile.
            if (!GlassChrome.Confirm("中转站", "确定删除“" + profile.Name + "”？", null, false))
            {
                return;
            }

            _relay.DeleteProfile(id);
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            // The open form is saved before the service adds a profile and the list is rebuilt.
            // The key state is cleared for the same reason as in OnOpenClick.
            PushActiveFields();
            _keyVisible = false;
            _draftKey = "";
            _relay?.AddProfile();
        }

        /// <summary>
        /// Shared by the name, URL and visible-key text boxes. Every keystroke re-reads the whole
        /// expanded form rather than only the sender.
        /// </summary>
        private void OnFieldChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing)
            {
                return;
            }

            PushActiveFields();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncing || sender is not PasswordBox box)
            {
                return;
            }

            // Only the key is written, and the draft is kept in step so a later eye toggle or
            // rebuild shows what was typed.
            _draftKey = box.Password;
            _relay?.UpdateActive(p => p.ApiKey = box.Password, notify: false);
        }

        /// <summary>显示密文时暂存 API Key 草稿，避免 RebuildList 后丢失（mac hubDraftApiKeysByProfileId）。</summary>
        private void CaptureKey()
        {
            foreach (object child in ProfileHost.Children)
            {
                if (child is not Border item || item.Child is not StackPanel wrap)
                {
                    continue;
                }

                foreach (PasswordBox box in FindVisualChildren<PasswordBox>(wrap))
                {
                    _draftKey = box.Password;
                    return;
                }

                foreach (TextBox text in FindVisualChildren<TextBox>(wrap))
                {
                    if (text.Tag as string == "keyText")
                    {
                        _draftKey = text.Text;
                        return;
                    }
                }
            }
        }

        /// <summary>把当前展开项表单内容写回配置（不触发网络）。名称/URL/Key 读到即覆盖。</summary>
        private void PushActiveFields()
        {
            // Does nothing during Refresh, before Attach, or when no profile is active, because
            // there is then no form to read.
            if (_syncing || _relay == null || string.IsNullOrEmpty(_relay.ActiveId))
            {
                return;
            }

            string? name = null, url = null, key = null;
            foreach (object child in ProfileHost.Children)
            {
                if (child is not Border item || item.Tag as string != _relay.ActiveId)
                {
                    continue;
                }

                if (item.Child is not StackPanel wrap)
                {
                    continue;
                }

                // The TextBox search is recursive, so it reaches boxes nested in the key field's
                // border and dock panel as well as the direct form fields.
                foreach (TextBox box in FindVisualChildren<TextBox>(wrap))
                {
                    switch (box.Tag as string)
                    {
                        case "name": name = box.Text; break;
                        case "url": url = box.Text; break;
                        case "keyText": key = box.Text; break;
                    }
                }

                foreach (PasswordBox box in FindVisualChildren<PasswordBox>(wrap))
                {
                    key = box.Password;
                }
            }

            // Called with notify: false. Raising Changed here would run Refresh and rebuild the
            // very box the user is typing into.
            _relay.UpdateActive(p =>
            {
                if (name != null) p.Name = name.Trim();
                if (url != null) p.BaseUrl = url.Trim();
                if (key != null)
                {
                    p.ApiKey = key;
                    _draftKey = key;
                }
            }, notify: false);
        }

        private async void OnTest(object sender, RoutedEventArgs e)
        {
            if (_relay == null)
            {
                return;
            }

            // The form is pushed first so the test runs against the text currently on screen, not
            // the last saved values. Being async void, any exception from TestAsync is not caught
            // here.
            PushActiveFields();
            await _relay.TestAsync();
        }

        private async Task RefreshQuotaAsync(string profileId)
        {
            if (_relay == null)
            {
                return;
            }

            // The profile is made active first, so the push and the quota refresh that follow both
            // target the card whose button was clicked.
            if (_relay.ActiveId != profileId)
            {
                _relay.SetActive(profileId);
            }

            PushActiveFields();
            // The marker is set and the list rebuilt before awaiting, so the button shows its busy
            // state during the request.
            _quotaRefreshingId = profileId;
            RebuildList();

            try
            {
                await _relay.RefreshQuotaAsync();
            }
            finally
            {
                _quotaRefreshingId = null;
                RebuildList();
            }
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            if (_relay == null)
            {
                return;
            }

            // The edited fields are saved before connecting, so the connection uses the current
            // form.
            PushActiveFields();

            // A confirmation is asked for only when the pool is connected. Declining aborts, and
            // without a pool connection Connect runs with no prompt.
            if (_relay.IsPoolConnected() &&
                !GlassChrome.Confirm("中转站", "Codex 号池当前已连接，连接中转站会自动断开号池并覆盖 config.toml。继续吗？", null, true))
            {
                return;
            }

            _relay.Connect();
        }

        private void OnDisconnect(object sender, RoutedEventArgs e)
        {
            _relay?.Disconnect();
        }

        /// <summary>
        /// Gives every form label the same size, muted theme colour and 4 px gap above its field.
        /// </summary>
        private static TextBlock FieldLabel(string text)
        {
            return Themed(text, 11, FontWeights.Normal, "HubFgMuted", new Thickness(0, 0, 0, 4));
        }

        /// <summary>
        /// The chip background is the text colour with alpha 1F put in front. For example "#059669"
        /// becomes "#1F059669". This expects a 6-digit colour, because an 8-digit one would yield
        /// too many digits for Brush to parse. The 999 radius gives pill ends at any height.
        /// </summary>
        private static Border TagChip(string text, string color)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brush("#1F" + color.TrimStart('#')),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush(color),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Creates a single-line label that trims with an ellipsis. Its foreground is a resource
        /// reference, so the text follows theme changes without a rebuild.
        /// </summary>
        private static TextBlock Themed(string text, double size, FontWeight weight, string brushKey, Thickness? margin = null)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (margin.HasValue)
            {
                textBlock.Margin = margin.Value;
            }

            textBlock.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return textBlock;
        }

        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            // Accepts #RRGGBB and #AARRGGBB strings. TagChip puts the alpha "1F" (12%) in front of a
            // 6-digit colour. An unparsable string throws.
            return (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each match before searching its descendants,
        /// and searches inside matches too. It reaches only elements that are currently in the
        /// visual tree under parent.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
