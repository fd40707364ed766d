/*
 * Lets the user pick an accent color held as three fields: hue, saturation and value. Each input
 * path (a preset swatch click, dragging in the saturation/value canvas, the hue slider, the value
 * slider) writes those fields and then calls SyncUiFromHsv. That method pushes the fields back
 * into the sliders, repaints the gradients, moves the thumb and re-marks any matching preset.
 * SetInitialColor may be called before or after loading, because the Loaded handler paints from
 * whatever the fields hold. Apply turns the fields into a hex string and raises Applied, while
 * close and cancel both raise Cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelreLin.Desktop.Hub;

public partial class CustomAccentPicker : UserControl
{
    public static readonly Color[] Presets =
    {
        Color.FromRgb(0x2A, 0x2A, 0x2A),
        Color.FromRgb(0xEC, 0x48, 0x99),
        Color.FromRgb(0xA8, 0x55, 0xF7),
        Color.FromRgb(0x3B, 0x82, 0xF6),
        Color.FromRgb(0x0E, 0xA5, 0xE9),
        Color.FromRgb(0x14, 0xB8, 0xA6),
        Color.FromRgb(0x22, 0xC5, 0x5E),
        Color.FromRgb(0x84, 0xCC, 0x16),
        Color.FromRgb(0xEA, 0xB3, 0x08),
        Color.FromRgb(0xF9, 0x73, 0x16),
        Color.FromRgb(0xEF, 0x44, 0x44),
        Color.FromRgb(0xEC, 0x41, 0x41),
    };

    /// <summary>
    /// Set on mouse down in the canvas and cleared on mouse up; moves are ignored unless it is set
    /// and the left button is still pressed.
    /// </summary>
    private bool _svDragging;
    /// <summary>
    /// True only while SyncUiFromHsv writes the sliders, so OnHueChanged and OnValueChanged skip
    /// the change events caused by those writes.
    /// </summary>
    private bool _suppressSlider;
    /// <summary>
    /// Hue is in degrees, matching the 0 to 360 hue track, and saturation and value are fractions
    /// from 0 to 1; these defaults show until a color is set.
    /// </summary>
    private double _h = 200, _s = 0.72, _v = 0.92;

    public event Action? Cancelled;
    public event Action<string>? Applied;

    public CustomAccentPicker()
    {
        InitializeComponent();
        // Building and painting wait for Loaded so the canvas has been laid out before the thumb
        // is placed.
        Loaded += (_, _) =>
        {
            BuildPresets();
            PaintHueTrack();
            SyncUiFromHsv();
        };
    }

    public void SetInitialColor(Color color)
    {
        HsvColor.FromRgb(color, out _h, out _s, out _v);
        // Before loading, only the fields change, and the Loaded handler syncs the controls later.
        if (IsLoaded)
            SyncUiFromHsv();
    }

    /// <summary>
    /// Restyles the frame, title, section label and cancel button for light or dark chrome;
    /// swatches and gradients are left as they are.
    /// </summary>
    public void ApplyChrome(bool light)
    {
        if (light)
        {
            Root.Background = BrushOf("#F8FAFC");
            Root.BorderBrush = BrushOf("#22151A2E");
            TitleText.Foreground = BrushOf("#0F172A");
            SectionLabel.Foreground = BrushOf("#64748B");
            CancelBtn.Background = BrushOf("#EEF2F7");
            CancelBtn.Foreground = BrushOf("#334155");
            CancelBtn.BorderBrush = BrushOf("#22000000");
        }
        else
        {
            Root.Background = BrushOf("#F2222224");
            Root.BorderBrush = BrushOf("#28FFFFFF");
            TitleText.Foreground = BrushOf("#F5F5F5");
            SectionLabel.Foreground = BrushOf("#A1A1AA");
            CancelBtn.Background = BrushOf("#2A2A2E");
            CancelBtn.Foreground = BrushOf("#E4E4E7");
            CancelBtn.BorderBrush = BrushOf("#33FFFFFF");
        }
    }

    private void BuildPresets()
    {
        PresetGrid.Children.Clear();
        foreach (var preset in Presets)
        {
            var color = preset;
            var sw = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(4),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                BorderBrush = BrushOf("#33FFFFFF"),
                Cursor = Cursors.Hand,
                ToolTip = HsvColor.ToHex(color),
            };
            // A swatch click replaces all three fields, so it also moves both sliders and the
            // thumb.
            sw.MouseLeftButtonUp += (_, _) =>
            {
                HsvColor.FromRgb(color, out _h, out _s, out _v);
                SyncUiFromHsv();
            };
            PresetGrid.Children.Add(sw);
        }
    }

    private void PaintHueTrack()
    {
        var grad = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
        };
        // Seven stops, with stop i at hue i·60 and offset i/6; for example, i = 3 puts hue 180 at
        // offset 0.5.
        for (var i = 0; i <= 6; i++)
        {
            var hue = i * 60.0;
            grad.GradientStops.Add(new GradientStop(HsvColor.ToRgb(hue, 1, 1), i / 6.0));
        }

        HueTrack.Background = grad;
    }

    private void SyncUiFromHsv()
    {
        // The finally block clears the flag even if setting a slider throws, so later slider moves
        // are not ignored.
        _suppressSlider = true;
        try
        {
            HueSlider.Value = _h;
            // The slider works in percent, so a value of 0.92 becomes 92.
            ValueSlider.Value = _v * 100.0;
        }
        finally
        {
            _suppressSlider = false;
        }

        PaintSvSquare();
        PaintValueTrack();
        MoveSvThumb();
        HighlightSelectedPreset();
    }

    private void PaintSvSquare()
    {
        var pureHue = HsvColor.ToRgb(_h, 1, 1);
        SvBase.Fill = new LinearGradientBrush(
            Colors.White,
            pureHue,
            new Point(0, 0.5),
            new Point(1, 0.5));
    }

    private void PaintValueTrack()
    {
        // Full value with the current hue and saturation, so the track runs from black to the
        // color at maximum brightness.
        var color = HsvColor.ToRgb(_h, _s, 1);
        ValueTrack.Background = new LinearGradientBrush(
            Colors.Black,
            color,
            new Point(0, 0.5),
            new Point(1, 0.5));
    }

    private void MoveSvThumb()
    {
        // Max(1, …) keeps the size nonzero before layout.
        var w = Math.Max(1, SvCanvas.ActualWidth);
        var h = Math.Max(1, SvCanvas.ActualHeight);
        // The thumb centre is at x = s·w and y = (1−v)·h; on a 200×100 canvas with s 0.72 and v
        // 0.92, the centre is at (144, 8).
        Canvas.SetLeft(SvThumb, _s * w - SvThumb.Width / 2);
        Canvas.SetTop(SvThumb, (1 - _v) * h - SvThumb.Height / 2);
    }

    private void HighlightSelectedPreset()
    {
        var selected = HsvColor.ToRgb(_h, _s, _v);
        foreach (var child in PresetGrid.Children)
        {
            if (child is not Border b2 || b2.Background is not SolidColorBrush brush)
                continue;

            // Only RGB bytes are compared and they must match exactly, so any drift from a
            // swatch's bytes unmarks it.
            var match = brush.Color.R == selected.R && brush.Color.G == selected.G && brush.Color.B == selected.B;
            b2.BorderThickness = new Thickness(match ? 2 : 1);
            b2.BorderBrush = match
                ? new SolidColorBrush(Color.FromRgb(0xEC, 0x41, 0x41))
                : BrushOf("#33FFFFFF");
        }
    }

    private void OnSvMouseDown(object sender, MouseButtonEventArgs e)
    {
        _svDragging = true;
        // Capturing the mouse keeps moves and the release reaching the canvas when the pointer
        // leaves it.
        SvCanvas.CaptureMouse();
        UpdateSvFromPoint(e.GetPosition(SvCanvas));
    }

    private void OnSvMouseMove(object sender, MouseEventArgs e)
    {
        if (!_svDragging || e.LeftButton != MouseButtonState.Pressed)
            return;
        UpdateSvFromPoint(e.GetPosition(SvCanvas));
    }

    private void OnSvMouseUp(object sender, MouseButtonEventArgs e)
    {
        _svDragging = false;
        SvCanvas.ReleaseMouseCapture();
    }

    private void UpdateSvFromPoint(Point p)
    {
        var w = Math.Max(1, SvCanvas.ActualWidth);
        var h = Math.Max(1, SvCanvas.ActualHeight);
        // Across the canvas sets saturation, and downward lowers value; p = (50, 25) on 200×100
        // gives s 0.25 and v 0.75. Clamping keeps captured drags outside the canvas in range.
        _s = Math.Clamp(p.X / w, 0, 1);
        _v = Math.Clamp(1 - (p.Y / h), 0, 1);
        SyncUiFromHsv();
    }

    private void OnHueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSlider)
            return;
        _h = e.NewValue;
        SyncUiFromHsv();
    }

    private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSlider)
            return;
        // Converts the percent back to a fraction and clamps it to 0..1.
        _v = Math.Clamp(e.NewValue / 100.0, 0, 1);
        SyncUiFromHsv();
    }

    /// <summary>
    /// The thumb position depends on the canvas size, so a resize re-places it without changing the
    /// color.
    /// </summary>
    private void OnSvSizeChanged(object sender, SizeChangedEventArgs e) => MoveSvThumb();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private void OnCancelClick(object sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        var hex = HsvColor.ToHex(HsvColor.ToRgb(_h, _s, _v));
        Applied?.Invoke(hex);
    }

    private static SolidColorBrush BrushOf(string hex)
    {
        // ConvertFromString takes #RRGGBB or #AARRGGBB strings, and Freeze makes the brush
        // read-only.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
