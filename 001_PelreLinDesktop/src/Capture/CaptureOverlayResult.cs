/*
 * Immutable records describing a finished capture overlay: region, action, display size, snapshot
 * bytes, and annotations, including rectangle and brush-path mosaic kinds.
 */
using System.Collections.Generic;
using System.Windows;
using WinSize = System.Windows.Size;
using Point = System.Windows.Point;

namespace PelreLin.Desktop.Capture;

public sealed record MosaicCaptureAnnotation(
    Rect Rect,
    int BlockSize,
    MosaicStyle Style = MosaicStyle.Pixel) : CaptureAnnotation;

/// <summary>
/// Mosaic along a point path sized by BrushSize rather than one Rect; Style defaults to Pixel.
/// </summary>
public sealed record MosaicBrushCaptureAnnotation(
    IReadOnlyList<Point> Points,
    double BrushSize,
    int BlockSize,
    MosaicStyle Style = MosaicStyle.Pixel) : CaptureAnnotation;

public sealed record CaptureOverlayResult(
    ScreenRect Region,
    CaptureActionKind Action,
    WinSize DisplaySize,
    IReadOnlyList<CaptureAnnotation> Annotations,
    byte[] SnapshotPng);
