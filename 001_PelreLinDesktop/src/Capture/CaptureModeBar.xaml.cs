/*
 * Tab strip that switches between screenshot, recording and long-capture modes and reports user
 * choices through ModeChanged. Setting Mode from code updates the radio buttons while _suppress is
 * set, so the Checked events that follow are not reported back as user changes. The grip element
 * is exposed so a host window can use it for dragging.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelreLin.Desktop.Capture;

public partial class CaptureModeBar : UserControl
{
    private bool _suppress;
    private CaptureEntryMode _mode = CaptureEntryMode.Screenshot;

    public event Action<CaptureEntryMode>? ModeChanged;

    public CaptureModeBar()
    {
        InitializeComponent();
    }

    public CaptureEntryMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            _suppress = true;
            ShotTab.IsChecked = value == CaptureEntryMode.Screenshot;
            RecordTab.IsChecked = value == CaptureEntryMode.Record;
            LongTab.IsChecked = value == CaptureEntryMode.LongCapture;
            _suppress = false;
        }
    }

    public FrameworkElement DragHandle => DragGrip;

    private void OnModeChecked(object sender, RoutedEventArgs e)
    {
        if (_suppress || sender is not RadioButton tab || tab.IsChecked != true) return;
        // Any tab that is neither the record tab nor the long-capture tab maps to Screenshot.
        var mode = tab == RecordTab ? CaptureEntryMode.Record : tab == LongTab ? CaptureEntryMode.LongCapture : CaptureEntryMode.Screenshot;
        // ModeChanged is raised only when the mode actually changes.
        if (_mode == mode) return;
        _mode = mode;
        ModeChanged?.Invoke(mode);
    }

    private void OnRootDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled stops it from routing further up to parent elements.
        e.Handled = true;
    }
}
