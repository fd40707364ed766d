/*
 * Draws the OCR text-line boxes over a displayed capture, scaling them from result coordinates to
 * display size. Each box shows its text as a tooltip and copies it to the clipboard on a
 * double-click. SetResult rebuilds all boxes on every call, and Clear removes them and hides the
 * overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Media = System.Windows.Shapes;

namespace PelreLin.Desktop.Capture;

public partial class CaptureOcrOverlay : UserControl
{
    public CaptureOcrOverlay()
    {
        InitializeComponent();
    }

    public void SetResult(OcrCaptureResult result, double displayWidth, double displayHeight)
    {
        LineCanvas.Children.Clear();
        // A zero width or height would make the scale factors divide by zero, so the overlay is
        // hidden instead.
        if (result.Width == 0 || result.Height == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        // X and Y scale separately: a 1920-wide result shown 960 wide gives scaleX 0.5, so a line
        // at X 400 is placed at 200.
        var scaleX = displayWidth / result.Width;
        var scaleY = displayHeight / result.Height;
        foreach (var line in result.Lines)
        {
            var rect = new Media.Rectangle
            {
                Width = Math.Max(1, line.Width * scaleX),
                Height = Math.Max(1, line.Height * scaleY),
                Stroke = new SolidColorBrush(Color.FromRgb(43, 125, 233)),
                StrokeThickness = 1.2,
                Fill = new SolidColorBrush(Color.FromArgb(34, 43, 125, 233)),
                ToolTip = line.Text,
                Tag = line.Text,
                Cursor = Cursors.Hand,
            };
            rect.MouseLeftButtonDown += (_, e) =>
            {
                // A single click is left unhandled; only a double-click copies the line's text.
                if (e.ClickCount >= 2 && rect.Tag is string text)
                {
                    Clipboard.SetText(text);
                    e.Handled = true;
                }
            };
            Canvas.SetLeft(rect, line.X * scaleX);
            Canvas.SetTop(rect, line.Y * scaleY);
            LineCanvas.Children.Add(rect);
        }
        Visibility = Visibility.Visible;
    }

    public void Clear()
    {
        LineCanvas.Children.Clear();
        Visibility = Visibility.Collapsed;
    }
}
