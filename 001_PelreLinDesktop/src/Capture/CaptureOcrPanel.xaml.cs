/*
 * Shows an OCR result's text in a selectable box: SetResult fills it and makes the panel visible,
 * copy puts the text on the clipboard, and close hides the panel and then raises Closed so the
 * owner can clear its own related state.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelreLin.Desktop.Capture;

/// <summary>The recognised text in a selectable box, with copy and close.</summary>
public partial class CaptureOcrPanel : UserControl
{
    public CaptureOcrPanel() => InitializeComponent();

    public event Action? Closed;

    public void SetResult(OcrCaptureResult result)
    {
        ResultBox.Text = result.Text;
        Visibility = Visibility.Visible;
    }

    public void HidePanel() => Visibility = Visibility.Collapsed;

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(ResultBox.Text); } catch { /* clipboard busy */ }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        HidePanel();
        Closed?.Invoke();
    }
}
