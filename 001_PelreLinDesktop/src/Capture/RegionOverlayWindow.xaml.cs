/*
 * Covers the frozen desktop image with a mask and lets the user drag a selection, kept in window
 * DIPs in _sel and turned into device pixels by ToRegion. The Root mouse handlers run a small drag
 * state machine for creating, moving and resizing the selection and for dragging the bars. On
 * release, ApplyMode shows the annotation editor or the record bar, or finishes a long capture.
 * Drawing goes through the CaptureAnnotationSession attached to the surface built in OnLoaded.
 * Finish and Cancel each raise one event and close, guarded by _finished, while StartLive keeps
 * the window as a frame until recording ends.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelreLin.Desktop.Capture;

/// <summary>
/// The frozen desktop where the user picks a region, annotates it and chooses what to do with it
/// (save, copy, pin, OCR, long capture), or records it: then the window turns into a thin frame
/// with a stop bar round the live region.
/// </summary>
public partial class RegionOverlayWindow : Window
{
    /// <summary>
    /// Distance in DIPs from a selection edge within which a press grabs that edge.
    /// </summary>
    private const double Grip = 6;
    /// <summary>
    /// A new selection with a side below this is discarded, and an edited one goes back to its size
    /// before the drag.
    /// </summary>
    private const double MinSelection = 4;

    private enum DragKind { None, Create, Move, Resize, Bar }

    private readonly CaptureAnnotationSession _session = new();
    private CaptureAnnotationSurface? _surface;
    /// <summary>
    /// The bitmap cropped for the current selection. ShowEditor disposes the earlier one before
    /// replacing it, and Closed disposes the last one.
    /// </summary>
    private System.Drawing.Bitmap? _crop;
    private CaptureEntryMode _mode = CaptureEntryMode.Screenshot;
    /// <summary>
    /// A copy of the latest record bar settings, cleared by TakePendingRecordSettings and by
    /// StartLive.
    /// </summary>
    private CaptureRecordSettings? _pending;
    /// <summary>
    /// The selection in window DIPs. It is Rect.Empty until the first drag and after a discarded
    /// click.
    /// </summary>
    private Rect _sel = Rect.Empty;
    private DragKind _drag;
    private Point _dragStart;
    /// <summary>
    /// For Move and Resize this is the selection at the press. For a Bar drag only X and Y are
    /// used, holding the bar's canvas position.
    /// </summary>
    private Rect _dragOrigin;
    private int _edges;
    private FrameworkElement? _dragBar;
    /// <summary>
    /// Once the user drags the toolbar, it is no longer re-docked beside the selection.
    /// </summary>
    private bool _toolbarMoved;
    private bool _live;
    /// <summary>
    /// Set by Finish, Cancel and CloseAfterLiveRecording, so at most one of ActionChosen and
    /// Cancelled fires and the selection can no longer change.
    /// </summary>
    private bool _finished;
    private bool _textEditorVisible;

    public RegionOverlayWindow()
    {
        InitializeComponent();
        // Placement runs once the native window exists, before Loaded, so the window already spans
        // the captured bounds when it is shown.
        SourceInitialized += (_, _) => PlaceOverDesktop();
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            // The overlay disposes the surface, the crop and the frozen desktop when it closes.
            _surface?.Dispose();
            _crop?.Dispose();
            FrozenDesktop?.Dispose();
        };
    }

    public CaptureRecordSettings? InitialRecordSettings { get; init; }

    /// <summary>The desktop as it was when the capture began; the overlay owns and disposes it.</summary>
    public System.Drawing.Bitmap? FrozenDesktop { get; init; }

    public ScreenRect FrozenDesktopBounds { get; init; }

    public event Action? Cancelled;
    public event Action<CaptureRecordSettings>? RecordSettingsChanged;
    public event Action<CaptureOverlayResult>? ActionChosen;
    public event Action<ScreenRect, CaptureRecordSettings>? LiveRecordingStartRequested;
    public event Action? LiveRecordingStopRequested;

    public void OnRecordingTick(bool recording, TimeSpan elapsed)
    {
        // Ticks are ignored until live recording starts, and a tick reporting that recording has
        // stopped closes the window.
        if (!_live)
            return;
        if (!recording)
        {
            CloseAfterLiveRecording();
            return;
        }
        // Hours show only from one hour on: 45 seconds reads "00:45" and 1 h 2 min 3 s reads
        // "1:02:03".
        LiveTimeText.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
    }

    public void CloseAfterLiveRecording()
    {
        _finished = true;
        Close();
    }

    /// <summary>The recording choices made here and not yet taken, else null.</summary>
    public CaptureRecordSettings? TakePendingRecordSettings()
    {
        var pending = _pending;
        // Taking the settings clears the field, so a second call returns null.
        _pending = null;
        return pending;
    }

    private void PlaceOverDesktop()
    {
        var b = FrozenDesktopBounds;
        // Both corners of the device-pixel bounds are converted, and the window size is their
        // difference in DIPs.
        var topLeft = ScreenGrab.DeviceToDip(this, new Point(b.X, b.Y));
        var bottomRight = ScreenGrab.DeviceToDip(this, new Point(b.X + b.Width, b.Y + b.Height));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = bottomRight.X - topLeft.X;
        Height = bottomRight.Y - topLeft.Y;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (FrozenDesktop != null)
            FrozenImage.Source = ScreenGrab.ToBitmapSource(FrozenDesktop);
        _surface = new CaptureAnnotationSurface(CropImage, AnnotationCanvas, PreviewCanvas, EditHost);
        _surface.Attach(_session);
        UpdateMask();

        // UpdateLayout measures the mode bar, so its ActualWidth is known before it is centred 16
        // DIPs from the top.
        ModeBar.UpdateLayout();
        Canvas.SetLeft(ModeBar, Math.Max(0, (ActualWidth - ModeBar.ActualWidth) / 2));
        Canvas.SetTop(ModeBar, 16);
        ModeBar.ModeChanged += ApplyMode;
        MakeDraggable(ModeBar, ModeBar.DragHandle);

        Toolbar.Variant = CaptureToolbarVariant.Capture;
        WireToolbar();
        if (Toolbar.DragHandle is { } handle)
            MakeDraggable(Toolbar, handle);

        RecordBar.LoadFrom(InitialRecordSettings ?? new CaptureRecordSettings());
        RecordBar.SettingsChanged += settings =>
        {
            // The pending field and the event each get their own copy, so neither shares the bar's
            // object or the other's.
            _pending = Copy(settings);
            RecordSettingsChanged?.Invoke(Copy(settings));
        };
        RecordBar.StartRequested += StartLive;
        RecordBar.ExitRequested += () =>
        {
            // Leaving record mode switches both the mode bar and the overlay back to screenshot
            // mode.
            ModeBar.Mode = CaptureEntryMode.Screenshot;
            ApplyMode(CaptureEntryMode.Screenshot);
        };

        OcrPanel.Closed += () =>
        {
            // Closing the OCR panel also clears the recognised-line overlay drawn on the
            // selection.
            OcrOverlay.Clear();
            OcrPanelHost.Visibility = Visibility.Collapsed;
        };
        Activate();
        Focus();
    }

    private void WireToolbar()
    {
        Toolbar.ToolChanged += tool => _session.ActiveTool = tool;
        Toolbar.FillChanged += filled => _session.ActiveFill = filled;
        Toolbar.StyleChanged += () => _session.SyncFromToolbar(Toolbar);
        Toolbar.UndoRequested += _session.Undo;
        Toolbar.RedoRequested += _session.Redo;
        Toolbar.MosaicAutoScanRequested += () =>
        {
            // Auto scan takes the toolbar's current style first and scans over the selection's
            // size.
            _session.SyncFromToolbar(Toolbar);
            _session.AutoScan(_sel.Size);
        };
        Toolbar.MosaicClearRequested += _session.ClearMosaics;
        Toolbar.PinRequested += () => Finish(CaptureActionKind.Pin);
        Toolbar.LongCaptureRequested += () => Finish(CaptureActionKind.LongCapture);
        Toolbar.SaveRequested += () => Finish(CaptureActionKind.Save);
        Toolbar.CompleteRequested += () => Finish(CaptureActionKind.Copy);
        Toolbar.CancelRequested += Cancel;
        Toolbar.OcrRequested += () => _ = RunOcrAsync();
        // A change in toolbar size re-docks the toolbar unless the user has moved it.
        Toolbar.LayoutChanged += () => { if (!_toolbarMoved) DockBar(Toolbar); };
        _session.Changed += () =>
        {
            Toolbar.CanUndo = _session.CanUndo;
            Toolbar.CanRedo = _session.CanRedo;
        };
    }

    // —— Selection ——

    private void OnRootDown(object sender, MouseButtonEventArgs e)
    {
        // The selection cannot be changed while recording or after a result.
        if (_live || _finished)
            return;
        var p = e.GetPosition(Root);
        if (_sel.IsEmpty)
        {
            _drag = DragKind.Create;
            _sel = new Rect(p, p);
        }
        else if (_mode != CaptureEntryMode.LongCapture && Toolbar.ActiveTool is CaptureTool.Select or CaptureTool.None)
        {
            // An existing selection is edited only with the Select tool or no tool and outside
            // long capture. A press away from both the edges and the interior is ignored.
            _edges = EdgesAt(p);
            if (_edges == 0 && !_sel.Contains(p))
                return;
            _drag = _edges == 0 ? DragKind.Move : DragKind.Resize;
        }
        else
        {
            return;
        }
        // Any open text edit is committed before a selection drag begins.
        HideTextEditor(commit: true);
        _dragStart = p;
        _dragOrigin = _sel;
        // Capturing the mouse keeps move and up events reaching Root after the pointer leaves it.
        Root.CaptureMouse();
        e.Handled = true;
    }

    private void OnRootMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Root);
        switch (_drag)
        {
            case DragKind.Create:
                _sel = new Rect(_dragStart, p);
                break;
            case DragKind.Move:
                // The offset is clamped so the moved selection stays inside the window. With
                // origin X 10, width 100 and a window 500 wide, dx lies between -10 and 390.
                var dx = Math.Clamp(p.X - _dragStart.X, -_dragOrigin.X, ActualWidth - _dragOrigin.Right);
                var dy = Math.Clamp(p.Y - _dragStart.Y, -_dragOrigin.Y, ActualHeight - _dragOrigin.Bottom);
                _sel = new Rect(_dragOrigin.X + dx, _dragOrigin.Y + dy, _dragOrigin.Width, _dragOrigin.Height);
                break;
            case DragKind.Resize:
                // Flagged edges follow the pointer and the others keep their origin. A Rect built
                // from two points normalises, so dragging the left edge past the right flips the
                // selection instead of giving a negative width.
                var left = (_edges & 1) != 0 ? p.X : _dragOrigin.Left;
                var top = (_edges & 2) != 0 ? p.Y : _dragOrigin.Top;
                var right = (_edges & 4) != 0 ? p.X : _dragOrigin.Right;
                var bottom = (_edges & 8) != 0 ? p.Y : _dragOrigin.Bottom;
                _sel = new Rect(new Point(left, top), new Point(right, bottom));
                break;
            case DragKind.Bar when _dragBar != null:
                // Bars move by the pointer's offset from the press and skip the mask update.
                Canvas.SetLeft(_dragBar, _dragOrigin.X + p.X - _dragStart.X);
                Canvas.SetTop(_dragBar, _dragOrigin.Y + p.Y - _dragStart.Y);
                return;
            default:
                UpdateCursor(p);
                return;
        }
        // The selection is clipped to the window, and a rectangle wholly outside becomes Empty.
        _sel.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
        UpdateMask();
    }

    private void OnRootUp(object sender, MouseButtonEventArgs e)
    {
        // The drag kind is read and reset first, so every release ends the drag whatever follows.
        var drag = _drag;
        _drag = DragKind.None;
        _dragBar = null;
        if (Root.IsMouseCaptured)
            Root.ReleaseMouseCapture();
        if (drag is DragKind.None or DragKind.Bar)
            return;
        if (_sel.IsEmpty || _sel.Width < MinSelection || _sel.Height < MinSelection)
        {
            // A click without a drag, or a sliver, starts over; an edited selection keeps its old size.
            _sel = drag == DragKind.Create ? Rect.Empty : _dragOrigin;
            UpdateMask();
            // A discarded new selection stops here with nothing shown, while a reverted edit still
            // goes on to ApplyMode.
            if (drag == DragKind.Create)
                return;
        }
        // Applying the current mode again refreshes the editor or record bar for the new
        // selection.
        ApplyMode(_mode);
        e.Handled = true;
    }

    private void OnRootRightUp(object sender, MouseButtonEventArgs e)
    {
        if (_live)
            return;
        // A right click cancels the whole capture, not just the selection.
        Cancel();
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape belongs to the text editor while it is open, where it discards the text.
        if (e.Key != Key.Escape || _live || _textEditorVisible)
            return;
        Cancel();
        e.Handled = true;
    }

    /// <summary>Bit flags of the selection edges under the pointer: left 1, top 2, right 4, bottom 8.</summary>
    private int EdgesAt(Point p)
    {
        // The selection grown by Grip on every side must contain the point, and then each edge
        // within Grip sets its bit. A selection at (100, 100) sized 200 × 50 with the point at
        // (98, 148) gives 1 | 8 = 9.
        var outer = _sel;
        outer.Inflate(Grip, Grip);
        if (!outer.Contains(p))
            return 0;
        var edges = 0;
        if (Math.Abs(p.X - _sel.Left) <= Grip) edges |= 1;
        if (Math.Abs(p.Y - _sel.Top) <= Grip) edges |= 2;
        if (Math.Abs(p.X - _sel.Right) <= Grip) edges |= 4;
        if (Math.Abs(p.Y - _sel.Bottom) <= Grip) edges |= 8;
        return edges;
    }

    private void UpdateCursor(Point p)
    {
        // The cross shows while there is no selection or another tool is active, and live mode
        // uses the arrow.
        if (_sel.IsEmpty || _live || Toolbar.ActiveTool is not (CaptureTool.Select or CaptureTool.None))
        {
            Cursor = _live ? Cursors.Arrow : Cursors.Cross;
            return;
        }
        // Single edges size horizontally or vertically. Corner pairs 3 and 12 size NW–SE, and 6
        // and 9 size NE–SW. Anywhere else inside the selection means move.
        Cursor = EdgesAt(p) switch
        {
            1 or 4 => Cursors.SizeWE,
            2 or 8 => Cursors.SizeNS,
            3 or 12 => Cursors.SizeNWSE,
            6 or 9 => Cursors.SizeNESW,
            _ => _sel.Contains(p) ? Cursors.SizeAll : Cursors.Cross,
        };
    }

    /// <summary>The dark mask with the selection cut out, its frame and its "W × H" label.</summary>
    private void UpdateMask()
    {
        var full = new RectangleGeometry(new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)));
        // The mask fills the window, with the selection cut out once one exists.
        Mask.Data = _sel.IsEmpty ? full : new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(_sel));
        var visible = !_sel.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        SelectionFrame.Visibility = visible;
        SizeLabel.Visibility = _live ? Visibility.Collapsed : visible;
        if (_sel.IsEmpty)
            return;
        Place(SelectionFrame, _sel);
        var region = ToRegion(_sel);
        // The label shows device pixels from ToRegion, so at a DIP scale of 1.5 a selection 200
        // DIPs wide reads about 300.
        SizeText.Text = $"{region.Width} × {region.Height}";
        Canvas.SetLeft(SizeLabel, _sel.Left);
        // The label sits 24 DIPs above the selection and is held at the top edge when there is no
        // room.
        Canvas.SetTop(SizeLabel, Math.Max(0, _sel.Top - 24));
    }

    private static void Place(FrameworkElement element, Rect rect)
    {
        Canvas.SetLeft(element, rect.Left);
        Canvas.SetTop(element, rect.Top);
        element.Width = rect.Width;
        element.Height = rect.Height;
    }

    /// <summary>The selection in device pixels of the virtual screen.</summary>
    private ScreenRect ToRegion(Rect sel)
    {
        // Window Left and Top turn selection coordinates into screen DIPs before conversion. The
        // corners are rounded before subtracting, so 10.4 and 110.6 give X 10 and width 101.
        var topLeft = ScreenGrab.DipToDevice(this, new Point(Left + sel.Left, Top + sel.Top));
        var bottomRight = ScreenGrab.DipToDevice(this, new Point(Left + sel.Right, Top + sel.Bottom));
        var x = (int)Math.Round(topLeft.X);
        var y = (int)Math.Round(topLeft.Y);
        return new ScreenRect(x, y, (int)Math.Round(bottomRight.X) - x, (int)Math.Round(bottomRight.Y) - y);
    }

    // —— Modes ——

    private void ApplyMode(CaptureEntryMode mode)
    {
        _mode = mode;
        // Every bar is hidden first, so with no selection only the mode bar stays.
        Toolbar.Visibility = Visibility.Collapsed;
        RecordBar.Visibility = Visibility.Collapsed;
        EditFrame.Visibility = Visibility.Collapsed;
        if (_sel.IsEmpty)
            return;
        switch (mode)
        {
            case CaptureEntryMode.Screenshot:
                ShowEditor();
                break;
            case CaptureEntryMode.Record:
                RecordBar.Visibility = Visibility.Visible;
                DockBar(RecordBar);
                break;
            case CaptureEntryMode.LongCapture:
                // Long capture needs nothing more from the overlay and finishes at once.
                Finish(CaptureActionKind.LongCapture);
                break;
        }
    }

    private void ShowEditor()
    {
        var region = ToRegion(_sel);
        // A region that rounds to an empty size, or a surface not yet built, shows no editor.
        if (region.IsEmpty || _surface == null)
            return;
        _crop?.Dispose();
        // The crop comes from the frozen desktop when one was given, otherwise from a fresh grab
        // of the screen.
        _crop = FrozenDesktop != null
            ? ScreenGrab.CropFromVirtual(FrozenDesktop, FrozenDesktopBounds, region)
            : ScreenGrab.CaptureRegion(region);
        Place(EditFrame, _sel);
        // The surface gets the crop, its device-pixel region and a local rectangle the size of the
        // selection in DIPs, the space that drawing points use.
        _surface.SetSource(_crop, region, new Rect(0, 0, _sel.Width, _sel.Height));
        // Earlier OCR results belong to the previous crop, so they are cleared.
        OcrOverlay.Clear();
        OcrPanelHost.Visibility = Visibility.Collapsed;
        EditFrame.Visibility = Visibility.Visible;
        Toolbar.Visibility = Visibility.Visible;
        if (!_toolbarMoved)
            DockBar(Toolbar);
    }

    /// <summary>Places a bar under the selection's right edge, or above it, or inside it, within the window.</summary>
    private void DockBar(FrameworkElement bar)
    {
        bar.UpdateLayout();
        // The toolbar reports its own docking size, and other bars use their measured size after
        // UpdateLayout.
        var (w, h) = bar == Toolbar ? Toolbar.GetDockSize() : (bar.ActualWidth, bar.ActualHeight);
        // The bar goes below the selection first, then above it if that overflows, then inside it
        // near the bottom if above is negative. With window height 1000, a selection from 900 to
        // 980 and bar height 40, 1028 overflows, so y = 900 − 48 = 852.
        var y = _sel.Bottom + 8;
        if (y + h > ActualHeight)
            y = _sel.Top - h - 8;
        if (y < 0)
            y = Math.Max(0, _sel.Bottom - h - 8);
        // The bar's right edge lines up with the selection's right edge, clamped to the window.
        Canvas.SetLeft(bar, Math.Clamp(_sel.Right - w, 0, Math.Max(0, ActualWidth - w)));
        Canvas.SetTop(bar, y);
    }

    private void MakeDraggable(FrameworkElement bar, FrameworkElement handle)
    {
        // A press on the handle starts a Bar drag, which the Root move and up handlers carry on
        // under Root's mouse capture.
        handle.MouseLeftButtonDown += (_, e) =>
        {
            _drag = DragKind.Bar;
            _dragBar = bar;
            _dragStart = e.GetPosition(Root);
            _dragOrigin = new Rect(Canvas.GetLeft(bar), Canvas.GetTop(bar), 0, 0);
            if (bar == Toolbar)
                _toolbarMoved = true;
            Root.CaptureMouse();
            e.Handled = true;
        };
    }

    // —— Drawing ——

    private void OnDrawDown(object sender, MouseButtonEventArgs e)
    {
        // The select tool leaves the press to the root, which moves or resizes the selection.
        if (Toolbar.ActiveTool is CaptureTool.Select or CaptureTool.None)
            return;
        var local = e.GetPosition(DrawLayer);
        _session.SyncFromToolbar(Toolbar);
        // The tool is read after syncing from the toolbar, and the text tool opens the editor
        // instead of starting a stroke.
        if (_session.ActiveTool == CaptureTool.Text)
        {
            BeginTextEdit(local);
            e.Handled = true;
            return;
        }
        // The layer captures the mouse only when the session actually started a stroke.
        if (_session.BeginStroke(local))
            DrawLayer.CaptureMouse();
        e.Handled = true;
    }

    private void OnDrawMove(object sender, MouseEventArgs e)
    {
        if (!_session.IsDrawing)
            return;
        var p = e.GetPosition(DrawLayer);
        // Points are clamped to the selection size, so strokes stay on the crop.
        _session.MoveStroke(new Point(Math.Clamp(p.X, 0, _sel.Width), Math.Clamp(p.Y, 0, _sel.Height)));
    }

    private void OnDrawUp(object sender, MouseButtonEventArgs e)
    {
        if (!_session.IsDrawing)
            return;
        _session.CommitStroke();
        if (DrawLayer.IsMouseCaptured)
            DrawLayer.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void BeginTextEdit(Point local)
    {
        // A text edit still open is committed before a new one starts at the click.
        HideTextEditor(commit: true);
        _session.BeginText(local);
        TextEditor.Text = string.Empty;
        // The width fits the space right of the click minus 8, kept between 100 and 200. With
        // selection width 400 and a click at X 300, 92 becomes 100.
        TextEditor.Width = Math.Min(200, Math.Max(100, _sel.Width - local.X - 8));
        Canvas.SetLeft(TextEditor, local.X);
        Canvas.SetTop(TextEditor, local.Y);
        TextEditor.Visibility = Visibility.Visible;
        _textEditorVisible = true;
        TextEditor.Focus();
    }

    private void HideTextEditor(bool commit)
    {
        if (!_textEditorVisible)
            return;
        // The flag is cleared before the editor collapses, so a re-entrant call, such as from
        // LostFocus, returns at once and the text is committed only once.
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
        if (e.Key is Key.Enter or Key.Escape)
        {
            // Enter commits and Escape discards. Both close the editor and stop the key going
            // further.
            HideTextEditor(commit: e.Key == Key.Enter);
            e.Handled = true;
        }
    }

    private void OnTextEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e) => HideTextEditor(commit: true);

    private async Task RunOcrAsync()
    {
        try
        {
            Toolbar.Busy = true;
            // The source is exported without annotations, so drawn marks are not read. A null
            // result means there is no surface.
            var png = _surface?.ExportSourcePngWithoutAnnotations();
            if (png == null)
                return;
            var result = await CaptureOcrService.RecognizePngAsync(png);
            // The recognised text goes to the clipboard, is drawn over the selection and is listed
            // in the panel.
            Clipboard.SetText(result.Text);
            OcrOverlay.SetResult(result, _sel.Width, _sel.Height);
            OcrPanel.SetResult(result);
            OcrPanelHost.Visibility = Visibility.Visible;
            // The panel goes right of the selection, moved left so that 280 DIPs fit inside the
            // window.
            Canvas.SetLeft(OcrPanelHost, Math.Min(_sel.Right + 8, Math.Max(0, ActualWidth - 280)));
            Canvas.SetTop(OcrPanelHost, _sel.Top);
        }
        catch (Exception ex)
        {
            // Failures, such as a missing OCR language, are shown here, since the toolbar starts
            // this method without awaiting it.
            MessageBox.Show(this, ex.Message, "文字识别", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // Busy is reset on every exit, including the early return.
            Toolbar.Busy = false;
        }
    }

    // —— Results ——

    private void Finish(CaptureActionKind action)
    {
        if (_finished || _sel.IsEmpty)
            return;
        // Open text is committed into the session before the snapshot and export.
        HideTextEditor(commit: true);
        OcrOverlay.Clear();
        var region = ToRegion(_sel);
        // Without a surface the PNG is an empty array.
        var png = _surface?.ExportPng() ?? [];
        // The flag is set before the event, so a handler that calls back into Finish or Cancel is
        // ignored.
        _finished = true;
        // The result carries the device-pixel region, the action, the DIP size, the annotation
        // snapshot and the PNG.
        ActionChosen?.Invoke(new CaptureOverlayResult(region, action, _sel.Size, _session.Snapshot(), png));
        Close();
    }

    private void Cancel()
    {
        if (_finished)
            return;
        _finished = true;
        Cancelled?.Invoke();
        Close();
    }

    /// <summary>Live mode: only a frame round the region and the stop bar stay; the rest lets clicks through.</summary>
    private void StartLive(CaptureRecordSettings settings)
    {
        // Needs a selection and runs only once.
        if (_sel.IsEmpty || _live)
            return;
        _live = true;
        _pending = null;
        // The frozen image and the mask are hidden so the live desktop shows through.
        FrozenImage.Visibility = Visibility.Collapsed;
        Mask.Visibility = Visibility.Collapsed;
        ModeBar.Visibility = Visibility.Collapsed;
        RecordBar.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;
        EditFrame.Visibility = Visibility.Collapsed;
        SizeLabel.Visibility = Visibility.Collapsed;
        OcrPanelHost.Visibility = Visibility.Collapsed;
        Cursor = Cursors.Arrow;

        var frame = _sel;
        // The red frame is grown by 2 DIPs so it sits around the recorded region, not on it.
        frame.Inflate(2, 2);
        Place(SelectionFrame, frame);
        SelectionFrame.BorderBrush = Brushes.Red;
        LiveBar.Visibility = Visibility.Visible;
        DockBar(LiveBar);

        // The overlay stays out of the recording.
        SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WdaExcludeFromCapture);
        // Recording gets the device-pixel region and its own copy of the settings.
        LiveRecordingStartRequested?.Invoke(ToRegion(_sel), Copy(settings));
    }

    /// <summary>
    /// This only requests a stop. The window closes when OnRecordingTick reports that recording has
    /// ended or when CloseAfterLiveRecording is called.
    /// </summary>
    private void OnLiveStopClick(object sender, RoutedEventArgs e) => LiveRecordingStopRequested?.Invoke();

    /// <summary>
    /// A field-by-field copy, so whoever receives it does not share a settings object.
    /// </summary>
    private static CaptureRecordSettings Copy(CaptureRecordSettings s) => new()
    {
        Format = s.Format,
        Codec = s.Codec,
        BitrateMbps = s.BitrateMbps,
        SystemAudio = s.SystemAudio,
        Microphone = s.Microphone,
        Fps = s.Fps,
    };

    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
}
