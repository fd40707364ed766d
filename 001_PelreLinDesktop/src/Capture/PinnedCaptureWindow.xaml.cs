/*
 * Shows a captured image in a small movable window that works in two modes. In idle mode the
 * chrome fades in on hover and the image can be dragged. In edit mode a toolbar appears, and mouse
 * input on the draw layer becomes annotations, held by a CaptureAnnotationSession and drawn by a
 * CaptureAnnotationSurface. Confirming bakes the annotations into a new base image and copies it
 * to the clipboard, cancelling restores the annotations present when editing began, and OCR runs
 * on the image without annotations. DesktopLayer.TryPinFence is reapplied after load, after each
 * mode change and after each drag.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PelreLin.Desktop.Native;
using Microsoft.Win32;

namespace PelreLin.Desktop.Capture;

public partial class PinnedCaptureWindow : Window
{
    /// <summary>
    /// Idle shows the image and the hover chrome; Edit shows the toolbar and attaches the
    /// annotation mouse handlers.
    /// </summary>
    private enum PinMode
    {
        Idle,
        Edit
    }

    private readonly CaptureAnnotationSession _session = new();
    private CaptureAnnotationSurface? _surface;
    private PinMode _mode = PinMode.Idle;
    private BitmapSource? _baseImage;
    /// <summary>
    /// Annotations present when editing began; CancelEdit restores them.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<CaptureAnnotation>? _editSnapshot;
    /// <summary>
    /// Window height without the edit toolbar. EnterEdit adds 56 to it, and ExitEdit restores it.
    /// </summary>
    private double _idleHeight;
    private bool _textEditorVisible;

    public PinnedCaptureWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += (_, _) => SyncDrawLayerSize();
        // The hover chrome toggles only in idle mode. EnterEdit hides it, and it stays hidden
        // while editing.
        MouseEnter += (_, _) =>
        {
            if (_mode == PinMode.Idle)
            {
                ChromeHost.Opacity = 1;
            }
        };
        MouseLeave += (_, _) =>
        {
            if (_mode == PinMode.Idle)
            {
                ChromeHost.Opacity = 0;
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        DesktopLayer.TryPinFence(this);
        // _surface stays null until load, so any earlier call through _surface?. does nothing.
        _surface = new CaptureAnnotationSurface(CaptureImage, AnnotationCanvas, PreviewCanvas, ImageSurface);
        _surface.Attach(_session);
        Toolbar.Variant = CaptureToolbarVariant.Pin;
        WireToolbar();
        OcrPanel.Closed += () =>
        {
            OcrOverlay.Clear();
            OcrPanelHost.Visibility = Visibility.Collapsed;
        };
        // Keeps the toolbar's undo state and tool highlight in step with the session after every
        // session change.
        _session.Changed += () =>
        {
            Toolbar.CanUndo = _session.CanUndo;
            Toolbar.ActiveTool = _session.ActiveTool;
        };
    }

    public void SetImage(BitmapSource source, ScreenRect originRegion)
    {
        _baseImage = source;
        CaptureImage.Source = source;

        // The window is sized against the working area of the screen that contains the captured
        // region's centre.
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
            originRegion.X + originRegion.Width / 2,
            originRegion.Y + originRegion.Height / 2)).WorkingArea;
        var maxWidth = Math.Max(220, screen.Width * 0.35);
        var maxHeight = Math.Max(160, screen.Height * 0.35);
        // Scale never exceeds 1, so small captures show at full size. On a 1920x1040 working area
        // the limits are 672x364; a 1000x500 image gets scale 0.672, giving a 692x356 window with
        // the 20 px margin.
        var scale = Math.Min(1.0, Math.Min(maxWidth / source.PixelWidth, maxHeight / source.PixelHeight));
        Width = Math.Max(180, source.PixelWidth * scale + 20);
        Height = Math.Max(120, source.PixelHeight * scale + 20);
        _idleHeight = Height;
        Left = screen.Left + 24;
        Top = screen.Top + 24;

        // Deferred so that layout has run and ImageSurface reports real sizes before the draw
        // layer and the surface are sized.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SyncDrawLayerSize();
            var drawRect = new Rect(0, 0, ImageSurface.ActualWidth, ImageSurface.ActualHeight);
            _surface?.SetSource(source, drawRect);
        }));
    }

    private void SyncDrawLayerSize()
    {
        // Before layout the sizes are zero, so the canvases are left alone; the SizeChanged
        // handler calls this again later.
        if (ImageSurface.ActualWidth <= 0 || ImageSurface.ActualHeight <= 0)
        {
            return;
        }

        // Both canvases match the displayed image size, so pointer positions on DrawLayer map to
        // the coordinates the surface uses.
        DrawLayer.Width = ImageSurface.ActualWidth;
        DrawLayer.Height = ImageSurface.ActualHeight;
        AnnotationCanvas.Width = DrawLayer.Width;
        AnnotationCanvas.Height = DrawLayer.Height;
        PreviewCanvas.Width = DrawLayer.Width;
        PreviewCanvas.Height = DrawLayer.Height;
        _surface?.UpdateDisplayBounds(new Rect(0, 0, DrawLayer.Width, DrawLayer.Height));
    }

    private void WireToolbar()
    {
        Toolbar.ToolChanged += tool => _session.ActiveTool = tool;
        Toolbar.FillChanged += filled => _session.ActiveFill = filled;
        Toolbar.StyleChanged += () => _session.SyncFromToolbar(Toolbar);
        Toolbar.UndoRequested += _session.Undo;
        Toolbar.SaveRequested += SaveToFile;
        Toolbar.CancelRequested += CancelEdit;
        Toolbar.CompleteRequested += ConfirmEdit;
        Toolbar.OcrRequested += () => _ = RunOcrAsync();
    }

    private void OnEditClick(object sender, RoutedEventArgs e) => EnterEdit();

    private void EnterEdit()
    {
        // This guard stops repeated clicks from subscribing the annotation handlers twice.
        if (_mode == PinMode.Edit || _baseImage == null)
        {
            return;
        }

        _mode = PinMode.Edit;
        _editSnapshot = _session.Snapshot();
        ChromeHost.Opacity = 0;
        EditToolbarHost.Visibility = Visibility.Visible;
        Height = _idleHeight + 56;
        Toolbar.ActiveTool = CaptureTool.Rect;
        _session.ActiveTool = CaptureTool.Rect;

        // ExitEdit must remove these subscriptions; each EnterEdit adds exactly one of each.
        DrawLayer.MouseLeftButtonDown += OnAnnotateDown;
        DrawLayer.MouseMove += OnAnnotateMove;
        DrawLayer.MouseLeftButtonUp += OnAnnotateUp;

        DesktopLayer.TryPinFence(this);
    }

    private void ExitEdit()
    {
        _mode = PinMode.Idle;
        // Pending text is discarded here. ConfirmEdit commits it before calling this, so only a
        // cancel loses it.
        HideTextEditor(commit: false);
        EditToolbarHost.Visibility = Visibility.Collapsed;
        Height = _idleHeight;
        DrawLayer.MouseLeftButtonDown -= OnAnnotateDown;
        DrawLayer.MouseMove -= OnAnnotateMove;
        DrawLayer.MouseLeftButtonUp -= OnAnnotateUp;
        OcrOverlay.Clear();
        OcrPanel.HidePanel();

        DesktopLayer.TryPinFence(this);
    }

    private void CancelEdit()
    {
        if (_editSnapshot != null)
        {
            _session.Replace(_editSnapshot);
        }

        ExitEdit();
    }

    private void ConfirmEdit()
    {
        // Pending text is committed before export so it ends up in the baked image; the OCR line
        // boxes are cleared so they do not.
        HideTextEditor(commit: true);
        OcrOverlay.Clear();
        // Exported at the base image's pixel size rather than at the on-screen size.
        var png = _surface?.ExportPng(_baseImage?.PixelWidth, _baseImage?.PixelHeight);
        // If export yields nothing, the image and the annotations are left as they were, and edit
        // mode still ends.
        if (png is { Length: > 0 })
        {
            var baked = ScreenGrab.BitmapSourceFromPngBytes(png);
            _baseImage = baked;
            CaptureImage.Source = baked;
            System.Windows.Clipboard.SetImage(baked);
            // The annotations are now pixels of the new base image, so the session is cleared to
            // avoid drawing them twice.
            _session.Reset();
            _surface?.SetSource(baked, new Rect(0, 0, ImageSurface.ActualWidth, ImageSurface.ActualHeight));
        }

        ExitEdit();
    }

    private void SaveToFile()
    {
        HideTextEditor(commit: true);
        OcrOverlay.Clear();
        // Saving exports the annotated image but stays in edit mode and leaves the base image
        // unchanged.
        var png = _surface?.ExportPng(_baseImage?.PixelWidth, _baseImage?.PixelHeight);
        if (png == null)
        {
            return;
        }

        // The default file name carries a local timestamp, such as a name ending in
        // 20240101-093000.png.
        var dialog = new SaveFileDialog
        {
            Filter = "PNG Image|*.png",
            FileName = $"AiOrb贴图-{DateTime.Now:yyyyMMdd-HHmmss}.png"
        };

        if (dialog.ShowDialog() == true)
        {
            File.WriteAllBytes(dialog.FileName, png);
        }
    }

    private async System.Threading.Tasks.Task RunOcrAsync()
    {
        try
        {
            // Busy is cleared in finally, so both the early return and any failure re-enable the
            // toolbar.
            Toolbar.Busy = true;
            // Recognition uses the source image alone, so drawn annotations are not read as text.
            var png = _surface?.ExportSourcePngWithoutAnnotations();
            if (png == null)
            {
                return;
            }

            var result = await CaptureOcrService.RecognizePngAsync(png);
            // The recognized text goes to the clipboard, and the overlay and panel then show the
            // line boxes and results.
            System.Windows.Clipboard.SetText(result.Text);
            OcrOverlay.SetResult(result, ImageSurface.ActualWidth, ImageSurface.ActualHeight);
            OcrPanel.SetResult(result);
            OcrPanelHost.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The call is fire-and-forget from the toolbar, so failures are caught here and shown
            // rather than left unobserved.
            System.Windows.MessageBox.Show(ex.Message, "文字识别", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            Toolbar.Busy = false;
        }
    }

    private void OnAnnotateDown(object sender, MouseButtonEventArgs e)
    {
        if (_mode != PinMode.Edit || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var local = e.GetPosition(DrawLayer);
        // The toolbar style is read on each press, so every stroke or text uses the current
        // settings.
        _session.SyncFromToolbar(Toolbar);
        if (_session.ActiveTool == CaptureTool.Text)
        {
            // The text tool opens an inline editor instead of starting a stroke.
            BeginTextEdit(local);
            e.Handled = true;
            return;
        }

        // Mouse capture keeps move and up events arriving if the pointer leaves the layer
        // mid-stroke. A stroke the session refuses takes no capture.
        if (_session.BeginStroke(local))
        {
            DrawLayer.CaptureMouse();
            e.Handled = true;
        }
    }

    private void OnAnnotateMove(object sender, MouseEventArgs e)
    {
        if (_session.IsDrawing)
        {
            // Points are clamped to the layer because captured moves can report positions outside
            // it.
            _session.MoveStroke(Clamp(e.GetPosition(DrawLayer)));
        }
    }

    private void OnAnnotateUp(object sender, MouseButtonEventArgs e)
    {
        if (!_session.IsDrawing)
        {
            return;
        }

        _session.CommitStroke();
        if (DrawLayer.IsMouseCaptured)
        {
            DrawLayer.ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    private void BeginTextEdit(System.Windows.Point local)
    {
        _session.BeginText(local);
        TextEditor.Text = string.Empty;
        // The editor is 100 to 200 px wide. On a 300 px layer, a click at x=250 gives 42, raised
        // to 100; a click at x=20 gives 272, capped at 200.
        TextEditor.Width = Math.Min(200, Math.Max(100, DrawLayer.ActualWidth - local.X - 8));
        System.Windows.Controls.Canvas.SetLeft(TextEditor, local.X);
        System.Windows.Controls.Canvas.SetTop(TextEditor, local.Y);
        TextEditor.Visibility = Visibility.Visible;
        _textEditorVisible = true;
        TextEditor.Focus();
    }

    private void HideTextEditor(bool commit)
    {
        if (!_textEditorVisible)
        {
            return;
        }

        // The flag is cleared before collapsing the editor. If that raises LostFocus, the handler
        // sees false and returns, so text is committed at most once.
        _textEditorVisible = false;
        TextEditor.Visibility = Visibility.Collapsed;
        if (commit)
        {
            _session.SyncFromToolbar(Toolbar);
            _session.CommitText(TextEditor.Text);
        }
    }

    private void OnTextEditorKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the text, and Escape discards it.
        if (e.Key == Key.Enter)
        {
            HideTextEditor(commit: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HideTextEditor(commit: false);
            e.Handled = true;
        }
    }

    private void OnTextEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Clicking elsewhere commits the text rather than discarding it.
        if (_textEditorVisible)
        {
            HideTextEditor(commit: true);
        }
    }

    private System.Windows.Point Clamp(System.Windows.Point p) => new System.Windows.Point(
        Math.Clamp(p.X, 0, DrawLayer.ActualWidth),
        Math.Clamp(p.Y, 0, DrawLayer.ActualHeight));

    private void OnImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging works only in idle mode, so presses in edit mode go to the annotation handlers
        // instead.
        if (_mode != PinMode.Idle || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            // DragMove throws if the left button is no longer pressed; that case is ignored.
            DragMove();
        }
        catch
        {
        }

        DesktopLayer.TryPinFence(this);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
