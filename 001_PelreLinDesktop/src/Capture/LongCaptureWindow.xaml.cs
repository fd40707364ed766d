/*
 * Serves as the control panel for a long scrolling capture. Start switches the window into its
 * started state and raises StartRequested. Finish raises FinishRequested only after Start, and
 * both Cancel and closing the window raise CancelRequested. The owner feeds it updates through
 * SetRegion, UpdateMetrics, UpdateStatus and SetBusyState, and ends it with CloseSilently, which
 * closes without raising a cancel.
 */
using System;
using System.Windows;

namespace PelreLin.Desktop.Capture;

public partial class LongCaptureWindow : Window
{
    /// <summary>
    /// Set before a deliberate close so that OnClosed does not raise CancelRequested for a finish
    /// or a second time after Cancel.
    /// </summary>
    private bool _suppressImplicitCancel;
    private bool _started;

    public LongCaptureWindow()
    {
        InitializeComponent();
    }

    public event Action? StartRequested;

    public event Action? FinishRequested;

    public event Action? CancelRequested;

    public void SetRegion(ScreenRect region)
    {
        RegionTextBlock.Text = $"区域 {region.Width} x {region.Height} px";
    }

    public void SetStartedState(bool started)
    {
        _started = started;
        StartButton.IsEnabled = !started;
        FinishButton.IsEnabled = started;
        if (started)
        {
            StatusTextBlock.Text = "正在采集，请在原窗口里继续向下滚动内容。";
        }
    }

    public void SetBusyState(string message)
    {
        StatusTextBlock.Text = message;
        // Both buttons stay disabled until SetStartedState is called again.
        StartButton.IsEnabled = false;
        FinishButton.IsEnabled = false;
    }

    public void UpdateMetrics(int frameCount, int totalHeight)
    {
        MetricsTextBlock.Text = $"已拼接 {frameCount} 帧，高度 {totalHeight} px";
    }

    public void UpdateStatus(string message)
    {
        StatusTextBlock.Text = message;
    }

    public void CloseSilently()
    {
        _suppressImplicitCancel = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (!_suppressImplicitCancel)
        {
            CancelRequested?.Invoke();
        }

        base.OnClosed(e);
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        SetStartedState(true);
        StartRequested?.Invoke();
    }

    private void OnFinish(object sender, RoutedEventArgs e)
    {
        if (!_started)
        {
            UpdateStatus("先点开始，再滚动内容。");
            return;
        }

        FinishRequested?.Invoke();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The flag is set first because Close runs OnClosed, which would otherwise invoke
        // CancelRequested a second time.
        _suppressImplicitCancel = true;
        CancelRequested?.Invoke();
        Close();
    }
}
