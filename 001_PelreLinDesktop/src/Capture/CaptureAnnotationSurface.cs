/*
 * Shows a captured image in an Image control and draws an annotation session on two canvases:
 * finished annotations on one, and the in-progress preview on the other at reduced opacity. Attach
 * subscribes Refresh to the session's Changed event, and SetSource and UpdateDisplayBounds also
 * redraw. The owned bitmap copy, screen region and display bounds are shared state, read by the
 * mosaic brush and by both export methods.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelreLin.Desktop.Capture;

public sealed class CaptureAnnotationSurface
{
    private readonly Image _image;
    private readonly Canvas _annotationCanvas;
    private readonly Canvas _previewCanvas;
    private readonly FrameworkElement _exportRoot;
    private CaptureAnnotationSession? _session;
    private System.Drawing.Bitmap? _bitmap;
    private ScreenRect? _region;
    private Rect _displayBounds;

    public CaptureAnnotationSurface(Image image, Canvas annotationCanvas, Canvas previewCanvas, FrameworkElement exportRoot)
    {
        _image = image;
        _annotationCanvas = annotationCanvas;
        _previewCanvas = previewCanvas;
        _exportRoot = exportRoot;
    }

    public CaptureAnnotationSession? Session => _session;
    public System.Drawing.Bitmap? Bitmap => _bitmap;
    public ScreenRect? Region => _region;
    public Rect DisplayBounds => _displayBounds;

    public void Attach(CaptureAnnotationSession session)
    {
        // Without this unsubscribe, a replaced session would keep redrawing this surface whenever
        // it changed.
        if (_session != null)
        {
            _session.Changed -= Refresh;
        }

        _session = session;
        _session.Changed += Refresh;
        Refresh();
    }

    public void SetSource(System.Drawing.Bitmap bitmap, ScreenRect region, Rect displayBounds)
    {
        _bitmap?.Dispose();
        // The surface keeps its own clone and disposes it on the next SetSource or Clear, so the
        // caller's bitmap is never disposed here.
        _bitmap = ScreenGrab.CloneBitmap(bitmap);
        _region = region;
        _displayBounds = displayBounds;
        _image.Source = ScreenGrab.ToBitmapSource(_bitmap);
        Refresh();
    }

    public void SetSource(BitmapSource source, Rect displayBounds)
    {
        _bitmap?.Dispose();
        // A BitmapSource input has no bitmap or region, so the mosaic brush gets nulls and
        // ExportPng falls back to the element's size.
        _bitmap = null;
        _region = null;
        _displayBounds = displayBounds;
        _image.Source = source;
        Refresh();
    }

    public void UpdateDisplayBounds(Rect displayBounds)
    {
        _displayBounds = displayBounds;
        Refresh();
    }

    public void Clear()
    {
        _bitmap?.Dispose();
        _bitmap = null;
        _region = null;
        _image.Source = null;
        _annotationCanvas.Children.Clear();
        _previewCanvas.Children.Clear();
    }

    public void Dispose()
    {
        Clear();
    }

    public void Refresh()
    {
        // Each Refresh rebuilds both canvases from scratch, and they are cleared before the null
        // check so that a surface without a session shows nothing stale.
        _annotationCanvas.Children.Clear();
        _previewCanvas.Children.Clear();
        if (_session == null)
        {
            return;
        }

        foreach (var annotation in _session.Annotations)
        {
            _annotationCanvas.Children.Add(Create(annotation));
        }

        if (_session.LivePreview is { } preview)
        {
            var visual = Create(preview);
            visual.Opacity = 0.82;
            _previewCanvas.Children.Add(visual);
        }
    }

    public byte[]? ExportPng(int? pixelWidth = null, int? pixelHeight = null)
    {
        // Before layout has given the element a size, there is nothing to render, so the method
        // returns null.
        if (_exportRoot.ActualWidth <= 0 || _exportRoot.ActualHeight <= 0)
        {
            return null;
        }

        var width = Math.Max(
            1,
            pixelWidth ?? (int)Math.Round(_exportRoot.ActualWidth));
        var height = Math.Max(
            1,
            pixelHeight ?? (int)Math.Round(_exportRoot.ActualHeight));

        // A known capture region overrides any requested size, so the export matches the capture's
        // pixels.
        if (_region is { } region)
        {
            width = region.Width;
            height = region.Height;
        }

        // Each DPI scales the element's size in device-independent units to the target pixel
        // count. For example, a 400-wide element with an 800-wide region gives 96*800/400 = 192
        // DPI, so it fills 800 pixels.
        var dpiX = 96d * width / Math.Max(1, _exportRoot.ActualWidth);
        var dpiY = 96d * height / Math.Max(1, _exportRoot.ActualHeight);
        var bitmap = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        bitmap.Render(_exportRoot);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public byte[]? ExportSourcePngWithoutAnnotations()
    {
        // The owned bitmap holds the raw capture without overlays. Otherwise, whatever the Image
        // shows is encoded.
        if (_bitmap is not null)
        {
            using var stream = new MemoryStream();
            _bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }

        if (_image.Source is not BitmapSource source)
        {
            return null;
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private FrameworkElement Create(CaptureAnnotation annotation)
    {
        // The lambda reads the fields when it is called, so each mosaic uses the current source
        // and bounds.
        return CaptureAnnotationRenderer.CreateVisual(
            annotation,
            (rect, block, style) => CaptureAnnotationRenderer.BuildMosaicBrush(_bitmap, _region, _displayBounds, rect, block, style));
    }
}
