using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PelreLin.Desktop.Capture;

/// <summary>
/// A rectangle annotation in capture-surface coordinates, drawn as an outline
/// or, when <see cref="Filled"/> is set, filled.
/// </summary>
public sealed record RectangleCaptureAnnotation(
    Rect Rect, Color Color, double StrokeThickness, bool Filled = false) : CaptureAnnotation;

/// <summary>An ellipse/oval annotation. <see cref="Filled"/> mirrors the rectangle.</summary>
public sealed record EllipseCaptureAnnotation(
    Rect Rect, Color Color, double StrokeThickness, bool Filled = false) : CaptureAnnotation;

public sealed record LineCaptureAnnotation(
    Point Start, Point End, Color Color, double StrokeThickness) : CaptureAnnotation;

/// <summary>
/// Same fields as the line, but a separate record type, so a line and an arrow with equal values
/// never compare equal.
/// </summary>
public sealed record ArrowCaptureAnnotation(
    Point Start, Point End, Color Color, double StrokeThickness) : CaptureAnnotation;

/// <summary>
/// Equality and with-copies handle Points by reference for ordinary lists and arrays: strokes with
/// identical points differ unless they share one list, and a copy shares its original's list.
/// </summary>
public sealed record BrushCaptureAnnotation(
    IReadOnlyList<Point> Points, Color Color, double StrokeThickness) : CaptureAnnotation;

/// <summary>
/// A text annotation pinned to a single capture-surface point.
/// </summary>
public sealed record TextCaptureAnnotation(
    Point Location, string Text, Color Color, double FontSize) : CaptureAnnotation;

/// <summary>
/// A numbered badge annotation placed at <see cref="Location"/> in
/// capture-surface coordinates.
/// </summary>
public sealed record SequenceCaptureAnnotation(
    Point Location, int Number, Color Color, double FontSize) : CaptureAnnotation;
