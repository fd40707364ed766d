/*
 * Shows a five-step tip window about dragging, pinning, collapsing and closing fences, and about
 * toggling them all with a double press of space. TryShow tracks at most one instance in _open.
 * Unless forced, it skips showing when the config marks the guide dismissed or when the guide was
 * already shown this session. The window fades in once loaded and centres itself on the work area
 * after rendering. SelectStep drives the text, the demo highlights and the tip-button styles for
 * the current step. Finishing or closing saves the dismissed flag only when the don't-show-again
 * box is ticked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelreLin.Desktop.Hub;
using PelreLin.Desktop.Native;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Fences;

public partial class FenceGuideWindow : Window
{
    private static FenceGuideWindow? _open;
    /// <summary>
    /// Set before the window is built, so a failed construction also counts as shown, and there is
    /// no retry this session without force.
    /// </summary>
    private static bool _shownThisSession;

    private readonly ConfigService _config;
    private readonly AppConfig _appConfig;
    private readonly Button[] _tipButtons;
    private int _step;

    /// <summary>
    /// Index order must match _tipButtons and the cases in SelectStep.
    /// </summary>
    private static readonly (string Title, string Body)[] Tips =
    {
        ("拖标题栏", "按住分区顶栏拖动，可把整个玻璃分区移到合适位置。"),
        ("图钉", "点图钉可固定分区，避免拖动桌面时误移位置。"),
        ("折叠", "点箭头可收起或展开分区内容，腾出桌面空间。"),
        ("关闭", "点 × 可关闭当前这一块分区（不会删除你的文件）。"),
        ("双击空格", "在桌面空白处快速连按两次空格，可显隐全部分区。"),
    };

    private FenceGuideWindow(ConfigService config, AppConfig appConfig, bool force)
    {
        InitializeComponent();
        _config = config;
        _appConfig = appConfig;
        _tipButtons = new[] { Tip0, Tip1, Tip2, Tip3, Tip4 };

        // 毛玻璃须在窗口 SourceInitialized 之后设置。
        SourceInitialized += (_, _) => WindowAcrylic.TryEnable(this, 20, 20, 22, 46);
        // Placement waits for ContentRendered so that ActualWidth reflects the laid-out content.
        ContentRendered += (_, _) => PlaceOnDesktop();
        Opacity = 0;
        Loaded += async (_, _) =>
        {
            SelectStep(0);
            // Eleven steps from 0.0 to 1.0, about 16 ms apart, give a fade of roughly 176 ms;
            // ConfigureAwait(true) keeps each Opacity write on the UI thread.
            for (var i = 0; i <= 10; i++)
            {
                Opacity = i / 10.0;
                await Task.Delay(16).ConfigureAwait(true);
            }
        };
    }

    public static void TryShow(ConfigService config, AppConfig appConfig, bool force = false)
    {
        if (!force && appConfig is { DesktopFenceGuideDismissed: true })
            return;
        if (!force && _shownThisSession)
            return;

        try
        {
            // An already visible guide is brought forward and re-centred instead of opening a
            // second one.
            if (_open is { IsVisible: true } open)
            {
                _open.Activate();
                _open.PlaceOnDesktop();
                return;
            }

            _shownThisSession = true;
            var win = new FenceGuideWindow(config, appConfig, force);
            _open = win;
            win.Closed += (_, _) =>
            {
                // Clears the field only while it still points at this window, so closing an older
                // instance cannot drop a newer one.
                if (ReferenceEquals(_open, win))
                    _open = null;
            };
            win.Show();
        }
        catch
        {
            // 新手引导失败不影响主程序使用。
        }
    }

    /// <summary>关闭已打开的引导。</summary>
    public static void DismissOpen()
    {
        try
        {
            // Closing raises Closed, whose handler resets _open.
            _open?.Close();
        }
        catch
        {
        }
    }

    private void SelectStep(int index)
    {
        // Clamping keeps Prev at step 0 and keeps out-of-range tags in bounds: -1 becomes 0, and 9
        // becomes 4.
        _step = Math.Clamp(index, 0, Tips.Length - 1);
        var tip = Tips[_step];
        TipTitle.Text = tip.Title;
        TipBody.Text = tip.Body;
        StepBadge.Text = $"{_step + 1} / {Tips.Length}";
        PrevBtn.IsEnabled = _step > 0;
        NextBtn.Content = _step >= Tips.Length - 1 ? "知道了" : "下一步";

        // Clears the previous step's glows and highlights before this step's are applied.
        ResetDemoHighlights();
        switch (_step)
        {
            case 0:
                DemoDragGlow.Opacity = 1;
                SetChromeDim(true, DemoPin, DemoCollapse, DemoClose);
                break;
            case 1:
                HighlightChrome(DemoPin);
                break;
            case 2:
                HighlightChrome(DemoCollapse);
                break;
            case 3:
                HighlightChrome(DemoClose);
                break;
            case 4:
                DemoSpaceGlow.Opacity = 1;
                SetChromeDim(true, DemoPin, DemoCollapse, DemoClose);
                break;
        }

        for (var i = 0; i < _tipButtons.Length; i++)
        {
            var tb = _tipButtons[i];
            var active = i == _step;
            tb.Background = active
                ? new SolidColorBrush(Color.FromArgb(0x33, 0x56, 0xD4, 0xFE))
                : Brushes.Transparent;
            tb.BorderBrush = active
                ? new SolidColorBrush(Color.FromArgb(0x99, 0x56, 0xD4, 0xFE))
                : new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
            tb.Foreground = active
                ? new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC))
                : new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
        }
    }

    private static void HighlightChrome(Button btn)
    {
        btn.Opacity = 1;
        btn.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFB, 0xBF, 0x24));
        btn.Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
    }

    private static void SetChromeDim(bool dim, params Button[] buttons)
    {
        var op = dim ? 0.42 : 1.0;
        foreach (var b in buttons)
        {
            b.Opacity = op;
            b.Background = Brushes.Transparent;
            b.Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xD0, 0xDC));
        }
    }

    private void ResetDemoHighlights()
    {
        DemoDragGlow.Opacity = 0;
        DemoSpaceGlow.Opacity = 0;
        SetChromeDim(true, DemoPin, DemoCollapse, DemoClose);
    }

    private void OnTipClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
            return;
        // Tag may be an int or, when set as text in XAML, a string; anything unparseable yields -1
        // and is ignored.
        var idx = btn.Tag switch
        {
            int i => i,
            string s when int.TryParse(s, out var v) => v,
            _ => -1,
        };
        if (idx >= 0)
            SelectStep(idx);
    }

    private void OnPrevClick(object sender, RoutedEventArgs e) => SelectStep(_step - 1);

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        // On the last step Next acts as finish: the dismissed choice is saved before closing.
        if (_step >= Tips.Length - 1)
        {
            PersistIfNeeded();
            Close();
            return;
        }

        SelectStep(_step + 1);
    }

    private void PlaceOnDesktop()
    {
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        // Falls back to Width when layout has not produced a real size yet.
        var w = ActualWidth > 1 ? ActualWidth : Width;
        Left = area.Left + (area.Width - w) / 2;
        // Top sits 10% down the work area but at least 48: a 1040-high area gives 104, and a
        // 400-high one gives 48.
        Top = area.Top + Math.Max(48, area.Height * 0.10);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        PersistIfNeeded();
        Close();
    }

    private void PersistIfNeeded()
    {
        if (_appConfig is null || _config is null)
            return;
        // An unticked box leaves any earlier saved dismissal unchanged.
        if (DontShowAgainBox.IsChecked == true)
        {
            _appConfig.DesktopFenceGuideDismissed = true;
            _config.Save(_appConfig);
        }
    }

    private void OnShellSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = Shell.ActualWidth;
        var h = Shell.ActualHeight;
        // Skips zero sizes, then clips to the current size with 18-unit rounded corners.
        if (w <= 0 || h <= 0)
            return;
        Shell.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), 18, 18);
    }
}
