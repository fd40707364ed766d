/*
 * A WPF control that owns one mutable CaptureRecordSettings instance and mirrors it into radio
 * buttons, labels, popups and icon strokes. Outside code pushes values in with LoadFrom, which
 * copies the fields and redraws through ApplyToUi. User picks from the popups write straight into
 * Settings and then PersistAndNotify raises SettingsChanged with that same instance. The _ready
 * and _syncing flags keep programmatic UI updates from echoing back as change events. The start
 * and exit buttons only close menus and raise their events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelreLin.Desktop.Capture;

namespace PelreLin.Desktop.Capture;

/// <summary>
/// 录屏设置小浮条：格式 / 编码 / 画质 / 系统音频 / 麦克风。
/// 设置变化通过 SettingsChanged 通知外部。
/// </summary>
public partial class CaptureRecordSetupBar : UserControl
{
    /// <summary>当前设置快照（外部读取）。</summary>
    public CaptureRecordSettings Settings { get; } = new();

    /// <summary>构造完成后置位，防止初始化期间触发事件。</summary>
    private bool _ready;
    /// <summary>
    /// True only while ApplyToUi sets controls, so Checked handlers fired by setting IsChecked
    /// return early instead of rewriting Settings and raising SettingsChanged.
    /// </summary>
    private bool _syncing;

    private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(43, 125, 233));
    private static readonly SolidColorBrush MuteBrush = new(Color.FromRgb(153, 153, 153));

    public CaptureRecordSetupBar()
    {
        InitializeComponent();
        _ready = true;
        // Defaults are drawn on Loaded; because _ready is already true, a LoadFrom call made
        // before Loaded also draws.
        Loaded += (_, _) => ApplyToUi(Settings);
    }

    /// <summary>事件：外部以此更新 CaptureSettings。</summary>
    public event Action<CaptureRecordSettings>? SettingsChanged;

    /// <summary>
    /// Copies field by field into the owned instance instead of replacing it, so Settings and any
    /// instance already handed out by events stay the same object.
    /// </summary>
    public void LoadFrom(CaptureRecordSettings source)
    {
        Settings.Format = source.Format;
        Settings.Codec = source.Codec;
        Settings.BitrateMbps = source.BitrateMbps;
        Settings.SystemAudio = source.SystemAudio;
        Settings.Microphone = source.Microphone;
        Settings.Fps = source.Fps;
        ApplyToUi(Settings);
    }

    private void ApplyToUi(CaptureRecordSettings s)
    {
        if (!_ready) return;
        _syncing = true;
        try
        {
            // Any format other than "gif" checks the MP4 radio, while UpdateVisibility tests for
            // exactly "mp4".
            Mp4Radio.IsChecked = s.Format != "gif";
            GifRadio.IsChecked = s.Format == "gif";
            CodecLabel.Text = s.Codec == "h265" ? "H.265" : "H.264";
            // Only 4 and 16 have their own labels; any other bitrate, e.g. 8 or 0, shows 高清.
            QualityLabel.Text = s.BitrateMbps switch
            {
                4 => "标清",
                16 => "原画",
                _ => "高清"
            };
            UpdateVisibility();
            RefreshAudioIcons();
            CloseMenus();
        }
        finally { _syncing = false; }
    }

    /// <summary>非 MP4 格式隐藏编码 + 声音两组，仅保留画质。</summary>
    private void UpdateVisibility()
    {
        var mp4 = Settings.Format == "mp4";
        CodecWrap.Visibility = mp4 ? Visibility.Visible : Visibility.Collapsed;
        AudioRow.Visibility = mp4 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshAudioIcons()
    {
        SpeakerIcon.Stroke = Settings.SystemAudio ? ActiveBrush : MuteBrush;
        MicIcon.Stroke = Settings.Microphone ? ActiveBrush : MuteBrush;
    }

    private void PersistAndNotify()
    {
        // Skips calls made before construction finishes or during ApplyToUi, so syncing the UI
        // never raises SettingsChanged.
        if (!_ready || _syncing) return;
        UpdateVisibility();
        RefreshAudioIcons();
        SettingsChanged?.Invoke(Settings);
    }

    private void CloseMenus()
    {
        CodecPopup.IsOpen = false;
        QualityPopup.IsOpen = false;
        SystemAudioPopup.IsOpen = false;
        MicPopup.IsOpen = false;
        SetChevron(CodecChevron, false);
        SetChevron(QualityChevron, false);
        SetChevron(SystemAudioChevron, false);
        SetChevron(MicChevron, false);
    }

    private static void SetChevron(System.Windows.Shapes.Path chevron, bool open)
    {
        // A centered origin makes the 180° rotation flip the chevron in place rather than swing it
        // around a corner.
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        chevron.RenderTransform = new System.Windows.Media.RotateTransform(open ? 180 : 0);
    }

    private void TogglePopup(Popup popup, System.Windows.Shapes.Path chevron)
    {
        // The state is read before CloseMenus resets it: clicking an open menu's button closes it,
        // and clicking another button switches to that menu.
        bool open = !popup.IsOpen;
        CloseMenus();
        popup.IsOpen = open;
        SetChevron(chevron, open);
    }

    // ---------- 事件处理 ----------

    private void OnFormatChecked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _syncing) return;
        if (sender is not RadioButton rb) return;
        var tag = rb.Tag as string;
        if (tag is null) return;
        Settings.Format = tag;
        CloseMenus();
        PersistAndNotify();
    }

    private void OnCodecClick(object sender, RoutedEventArgs e) => TogglePopup(CodecPopup, CodecChevron);
    private void OnQualityClick(object sender, RoutedEventArgs e) => TogglePopup(QualityPopup, QualityChevron);
    private void OnSystemAudioClick(object sender, RoutedEventArgs e) => TogglePopup(SystemAudioPopup, SystemAudioChevron);
    private void OnMicClick(object sender, RoutedEventArgs e) => TogglePopup(MicPopup, MicChevron);

    private void OnCodecPick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var tag = fe.Tag as string;
        if (tag is null) return;
        Settings.Codec = tag;
        // The label is set here because PersistAndNotify refreshes only visibility and icons, not
        // labels.
        CodecLabel.Text = tag == "h265" ? "H.265" : "H.264";
        CloseMenus();
        PersistAndNotify();
    }

    private void OnQualityPick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var tag = fe.Tag as string;
        if (string.IsNullOrEmpty(tag)) return;
        // A non-numeric tag is ignored, leaving the previous bitrate and label unchanged.
        if (!int.TryParse(tag, out var mbps)) return;
        Settings.BitrateMbps = mbps;
        QualityLabel.Text = mbps switch { 4 => "标清", 16 => "原画", _ => "高清" };
        CloseMenus();
        PersistAndNotify();
    }

    private void OnSystemAudioPick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var tag = fe.Tag as string;
        if (tag is null) return;
        // Any tag other than "system" turns system audio off.
        Settings.SystemAudio = tag == "system";
        CloseMenus();
        PersistAndNotify();
    }

    private void OnMicPick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var tag = fe.Tag as string;
        if (tag is null) return;
        // Any tag other than "on" turns the microphone off.
        Settings.Microphone = tag == "on";
        CloseMenus();
        PersistAndNotify();
    }

    private void OnPopupClosed(object sender, EventArgs e)
    {
        // Resyncs every chevron with its popup's actual state when a popup closes by a path other
        // than CloseMenus.
        SetChevron(CodecChevron, CodecPopup.IsOpen);
        SetChevron(QualityChevron, QualityPopup.IsOpen);
        SetChevron(SystemAudioChevron, SystemAudioPopup.IsOpen);
        SetChevron(MicChevron, MicPopup.IsOpen);
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Passes the live Settings instance, not a copy.
        StartRequested?.Invoke(Settings);
    }

    /// <summary>开始按钮请求触发录屏。</summary>
    public event Action<CaptureRecordSettings>? StartRequested;

    private void OnExit(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Raises no settings event; whatever was last sent through SettingsChanged stays as it is.
        ExitRequested?.Invoke();
    }

    /// <summary>退出按钮请求离开录屏设置。</summary>
    public event Action? ExitRequested;

    /// <summary>
    /// 吸收整条浮条内的鼠标按下事件，不再向下传递。
    /// </summary>
    private void OnRootDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
}
