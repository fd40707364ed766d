/*
 * Keeps the annotations drawn over a capture, builds a live preview while a pointer stroke is in
 * progress, and keeps an undo/redo history of whole-list snapshots. Callers copy tool settings in
 * with SyncFromToolbar, then drive a drag with BeginStroke, MoveStroke and CommitStroke; text is
 * placed with BeginText and then CommitText. Each edit that adds or removes annotations first
 * pushes a cloned copy of the current list onto the undo stack and empties redo. Changed fires
 * after the list or the preview changes so a view can redraw.
 */
using System.Windows;

namespace PelreLin.Desktop.Capture;

public sealed class CaptureAnnotationSession
{
    private readonly List<CaptureAnnotation> _annotations = [];
    /// <summary>
    /// Each entry is a full cloned copy of the annotation list rather than a diff; redo holds
    /// undone states and is emptied whenever a new edit pushes to undo.
    /// </summary>
    private readonly Stack<IReadOnlyList<CaptureAnnotation>> _undo = new();
    private readonly Stack<IReadOnlyList<CaptureAnnotation>> _redo = new();
    private CaptureAnnotation? _live;
    private Point _start;
    private Point _textPoint;
    private bool _drawing;
    /// <summary>
    /// Restore recomputes this as one past the highest marker number present, so undoing a marker
    /// makes its number available again.
    /// </summary>
    private int _nextSequence = 1;

    public CaptureTool ActiveTool { get; set; }
    public bool ActiveFill { get; set; }
    public MosaicStyle MosaicStyle { get; set; }
    public int MosaicPixel { get; set; } = CaptureAnnotationConstants.MosaicPixelDefault;
    public int MosaicBrushSize { get; set; } = CaptureAnnotationConstants.MosaicBrushDefault;

    public CaptureToolStyleState ShapeStyle { get; } = new();
    public CaptureToolStyleState ArrowStyle { get; } = new();
    public CaptureToolStyleState BrushStyle { get; } = new();
    public CaptureToolStyleState TextStyle { get; } = new();

    public IReadOnlyList<CaptureAnnotation> Annotations => _annotations;
    public CaptureAnnotation? LivePreview => _live;
    public bool IsDrawing => _drawing;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public int NextSequence => _nextSequence;

    public event Action? Changed;

    /// <summary>
    /// Sequence markers share the text style; every tool not listed here uses ShapeStyle.
    /// </summary>
    public CaptureToolStyleState StyleFor(CaptureTool tool) => tool switch
    {
        CaptureTool.Arrow => ArrowStyle,
        CaptureTool.Brush => BrushStyle,
        CaptureTool.Text or CaptureTool.Sequence => TextStyle,
        _ => ShapeStyle,
    };

    /// <summary>
    /// Copies Color and Stroke into the session's own style objects rather than adopting the
    /// toolbar's instances, and raises no Changed event.
    /// </summary>
    public void SyncFromToolbar(CaptureToolbar toolbar)
    {
        ActiveTool = toolbar.ActiveTool;
        ActiveFill = toolbar.ActiveFill;
        MosaicStyle = toolbar.MosaicStyle;
        MosaicPixel = toolbar.MosaicPixel;
        MosaicBrushSize = toolbar.MosaicBrushSize;
        CopyStyle(toolbar.ShapeStyle, ShapeStyle);
        CopyStyle(toolbar.ArrowStyle, ArrowStyle);
        CopyStyle(toolbar.BrushStyle, BrushStyle);
        CopyStyle(toolbar.TextStyle, TextStyle);
    }

    /// <summary>
    /// Returns true only when a drag has started and MoveStroke and CommitStroke should follow;
    /// Sequence places its marker immediately and returns false.
    /// </summary>
    public bool BeginStroke(Point local)
    {
        if (ActiveTool is CaptureTool.Select or CaptureTool.Text)
            return false;
        if (ActiveTool == CaptureTool.Sequence)
        {
            PushUndo();
            // The post-increment gives this marker the current number and advances the counter, so
            // successive clicks produce 1, 2, 3.
            _annotations.Add(new SequenceCaptureAnnotation(local, _nextSequence++, TextStyle.Color, 18));
            Raise();
            return false;
        }
        _start = local;
        _drawing = true;
        // The preview starts as a zero-size shape at the press point; if CreatePreview returns
        // null, NormalizeCommit later drops it.
        _live = CreatePreview(local, local);
        Raise();
        return true;
    }

    public void MoveStroke(Point local)
    {
        if (!_drawing) return;
        // Brush and mosaic strokes keep adding points along the path, while other shapes are
        // rebuilt from the fixed start to the current point.
        _live = ActiveTool is CaptureTool.Brush or CaptureTool.Mosaic
            ? ExtendStroke(local)
            : CreatePreview(_start, local);
        Raise();
    }

    public void CommitStroke()
    {
        if (!_drawing) return;
        // Drawing state is reset whether or not the shape survives; a click without movement, for
        // example, gives a 0×0 rectangle that is discarded here.
        var commit = NormalizeCommit(_live!);
        _drawing = false;
        _live = null;
        if (commit is not null)
        {
            // The undo snapshot is taken only when something is really added, so a discarded click
            // leaves the history unchanged.
            PushUndo();
            _annotations.Add(CaptureAnnotationCloner.Clone(commit));
        }
        Raise();
    }

    /// <summary>
    /// Only records the anchor that CommitText uses, so it must be called first.
    /// </summary>
    public void BeginText(Point local) => _textPoint = local;

    public void CommitText(string text)
    {
        // Whitespace-only input adds nothing. The font size grows with the text stroke, so a
        // stroke of 2 gives 18.
        text = text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        PushUndo();
        _annotations.Add(new TextCaptureAnnotation(_textPoint, text, TextStyle.Color, 16 + TextStyle.Stroke));
        Raise();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto redo before restoring, so that Redo can return to it.
        _redo.Push(CaptureAnnotationCloner.CloneAll(_annotations));
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(CaptureAnnotationCloner.CloneAll(_annotations));
        Restore(_redo.Pop());
    }

    public void ClearMosaics()
    {
        // This check prevents an undo entry that would change nothing when no mosaics exist.
        if (!_annotations.Any(a => a is MosaicCaptureAnnotation or MosaicBrushCaptureAnnotation)) return;
        PushUndo();
        _annotations.RemoveAll(a => a is MosaicCaptureAnnotation or MosaicBrushCaptureAnnotation);
        Raise();
    }

    public void AutoScan(Size bounds)
    {
        // Areas narrower or shorter than 8 are ignored; otherwise a single pixelation rectangle is
        // added over the whole area, starting at the origin.
        if (bounds.Width < 8 || bounds.Height < 8) return;
        PushUndo();
        _annotations.Add(new MosaicCaptureAnnotation(new Rect(0, 0, bounds.Width, bounds.Height), MosaicPixel, MosaicStyle));
        Raise();
    }

    /// <summary>
    /// The history is emptied too, so a reset cannot be undone.
    /// </summary>
    public void Reset()
    {
        _annotations.Clear();
        _undo.Clear();
        _redo.Clear();
        _live = null;
        _drawing = false;
        _nextSequence = 1;
        Raise();
    }

    /// <summary>
    /// Sets the given list as a new baseline; Restore clones it and raises Changed, and the cleared
    /// history stops Undo from going back past it.
    /// </summary>
    public void Replace(IReadOnlyList<CaptureAnnotation> annotations)
    {
        Restore(annotations);
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>
    /// Returns clones, so changes the caller makes never reach the session's list.
    /// </summary>
    public IReadOnlyList<CaptureAnnotation> Snapshot() => CaptureAnnotationCloner.CloneAll(_annotations);

    private void Restore(IReadOnlyList<CaptureAnnotation> state)
    {
        _annotations.Clear();
        foreach (var annotation in state)
            _annotations.Add(CaptureAnnotationCloner.Clone(annotation));
        // For example, markers 1, 2 and 5 give 6; with no markers, DefaultIfEmpty(0) gives 0 + 1 =
        // 1.
        _nextSequence = Math.Max(1, _annotations.OfType<SequenceCaptureAnnotation>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1);
        Raise();
    }

    private void PushUndo()
    {
        _undo.Push(CaptureAnnotationCloner.CloneAll(_annotations));
        _redo.Clear();
    }

    /// <summary>
    /// Rectangles and ellipses pass through Normalize, so dragging in any direction gives a
    /// positive size; brush and mosaic strokes begin with the single point a.
    /// </summary>
    private CaptureAnnotation? CreatePreview(Point a, Point b)
    {
        var style = StyleFor(ActiveTool);
        return ActiveTool switch
        {
            CaptureTool.Rect => new RectangleCaptureAnnotation(Normalize(a, b), style.Color, style.Stroke, ActiveFill),
            CaptureTool.Ellipse => new EllipseCaptureAnnotation(Normalize(a, b), style.Color, style.Stroke, ActiveFill),
            CaptureTool.Line => new LineCaptureAnnotation(a, b, style.Color, style.Stroke),
            CaptureTool.Arrow => new ArrowCaptureAnnotation(a, b, style.Color, style.Stroke),
            CaptureTool.Brush => new BrushCaptureAnnotation([a], style.Color, style.Stroke),
            CaptureTool.Mosaic => new MosaicBrushCaptureAnnotation([a], MosaicBrushSize, MosaicPixel, MosaicStyle),
            _ => null,
        };
    }

    private CaptureAnnotation? ExtendStroke(Point local)
    {
        if (_live is BrushCaptureAnnotation brush)
        {
            var points = brush.Points.ToList();
            // A point closer than 2 to the last kept point is skipped: after (10,10), the point
            // (11,10) is dropped and (12,10) is kept.
            if (points.Count == 0 || Distance(points[^1], local) >= 2)
                points.Add(local);
            return brush with { Points = points };
        }
        if (_live is MosaicBrushCaptureAnnotation mosaic)
        {
            var points = mosaic.Points.ToList();
            if (points.Count == 0 || Distance(points[^1], local) >= 2)
                points.Add(local);
            return mosaic with { Points = points };
        }
        // If a rebuilt shape is null, the previous preview is kept.
        return CreatePreview(_start, local) ?? _live;
    }

    /// <summary>
    /// Returns null for degenerate shapes, which need sides or a length of at least 1. A one-point
    /// brush tap gets a second point one unit down and to the right so it draws a visible segment.
    /// </summary>
    private static CaptureAnnotation? NormalizeCommit(CaptureAnnotation live) => live switch
    {
        RectangleCaptureAnnotation r when r.Rect.Width >= 1 && r.Rect.Height >= 1 => r,
        EllipseCaptureAnnotation e when e.Rect.Width >= 1 && e.Rect.Height >= 1 => e,
        LineCaptureAnnotation l when Distance(l.Start, l.End) >= 1 => l,
        ArrowCaptureAnnotation ar when Distance(ar.Start, ar.End) >= 1 => ar,
        BrushCaptureAnnotation b when b.Points.Count > 0 => b.Points.Count == 1
            ? b with { Points = [b.Points[0], new Point(b.Points[0].X + 1, b.Points[0].Y + 1)] }
            : b,
        MosaicCaptureAnnotation m when m.Rect.Width >= 1 && m.Rect.Height >= 1 => m,
        MosaicBrushCaptureAnnotation mb when mb.Points.Count > 0 => mb,
        _ => null,
    };

    private static void CopyStyle(CaptureToolStyleState from, CaptureToolStyleState to)
    {
        to.Color = from.Color;
        to.Stroke = from.Stroke;
    }

    private static Rect Normalize(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        // For example, a=(50,20) and b=(10,40) give Rect(10, 20, 40, 20).
        return new Rect(x, y, Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void Raise() => Changed?.Invoke();
}
