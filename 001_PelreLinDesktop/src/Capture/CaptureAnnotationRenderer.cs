/*
 * Turns capture annotation records into WPF elements for a Canvas, and builds the brushes that
 * hide image content under mosaic annotations. CreateVisual picks one private builder per
 * annotation type at run time. Most builders place their element through Canvas.Left/Top, while
 * lines and arrows carry absolute coordinates in their geometry. Mosaic visuals take their fill
 * from an optional caller-supplied factory and use a flat fallback color when there is none.
 * BuildMosaicBrush accepts the same rectangle, block size and style plus a captured System.Drawing
 * bitmap, then pixelates or blurs the crop through PixelateBitmap or BlurBitmap. Stroke and arrow
 * geometry is frozen before it is returned.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace PelreLin.Desktop.Capture;

public static class CaptureAnnotationRenderer
{
    /// <summary>
    /// Shared flat color used whenever a real mosaic brush cannot be produced: no factory, no
    /// source bitmap, or an empty crop.
    /// </summary>
    private static readonly Color MosaicFallbackColor = CaptureAnnotationConstants.ParseColor("#556B7280");

    public static FrameworkElement CreateVisual(
        CaptureAnnotation annotation,
        Func<Rect, int, MosaicStyle, Brush>? mosaicBrushFactory = null)
    {
        // Any annotation subtype not matched here throws NotSupportedException, so adding a new
        // annotation kind requires a new arm.
        return annotation switch
        {
            RectangleCaptureAnnotation rectangle => CreateRectangleVisual(rectangle),
            EllipseCaptureAnnotation ellipse => CreateEllipseVisual(ellipse),
            LineCaptureAnnotation line => CreateLineVisual(line),
            ArrowCaptureAnnotation arrow => CreateArrowVisual(arrow),
            BrushCaptureAnnotation brush => CreateBrushVisual(brush),
            TextCaptureAnnotation text => CreateTextVisual(text),
            SequenceCaptureAnnotation sequence => CreateSequenceVisual(sequence),
            MosaicCaptureAnnotation mosaic => CreateMosaicRectVisual(mosaic, mosaicBrushFactory),
            MosaicBrushCaptureAnnotation mosaicBrush => CreateMosaicBrushVisual(mosaicBrush, mosaicBrushFactory),
            _ => throw new NotSupportedException("Unsupported annotation type: " + annotation.GetType().Name)
        };
    }

    public static Brush BuildMosaicBrush(
        System.Drawing.Bitmap sourceBitmap,
        ScreenRect? sourceRegion,
        Rect displayBounds,
        Rect mosaicRect,
        int blockSize,
        MosaicStyle style)
    {
        // Without a bitmap, a region, or a positive display size, there is no way to map display
        // coordinates to pixels, so the flat fallback is returned.
        if (sourceBitmap == null || sourceRegion == null || displayBounds.Width <= 0 || displayBounds.Height <= 0)
        {
            return new SolidColorBrush(MosaicFallbackColor);
        }

        // Pixels per display unit along each axis. For example, a 1920-pixel-wide region shown 960
        // units wide gives scaleX = 2.
        var scaleX = sourceRegion.Value.Width / displayBounds.Width;
        var scaleY = sourceRegion.Value.Height / displayBounds.Height;

        // The crop origin is rounded down and the size is rounded up, so the crop covers the whole
        // display rectangle. With scale 2, X = 10.3 becomes pixel 20 and width 50.2 becomes 101
        // pixels. Coordinates are taken relative to the bitmap's top-left corner.
        var cropX = Math.Max(0, (int)Math.Floor(mosaicRect.X * scaleX));
        var cropY = Math.Max(0, (int)Math.Floor(mosaicRect.Y * scaleY));
        // The width is clamped to what remains of the bitmap past cropX. It becomes zero or
        // negative when the rectangle starts at or beyond the right or bottom edge.
        var cropWidth = Math.Min(sourceBitmap.Width - cropX, Math.Max(1, (int)Math.Ceiling(mosaicRect.Width * scaleX)));
        var cropHeight = Math.Min(sourceBitmap.Height - cropY, Math.Max(1, (int)Math.Ceiling(mosaicRect.Height * scaleY)));

        if (cropWidth <= 0 || cropHeight <= 0)
        {
            return new SolidColorBrush(MosaicFallbackColor);
        }

        // The crop is copied 1:1 into its own 32bpp ARGB bitmap, so the filters below see only the
        // covered pixels.
        using var cropped = new System.Drawing.Bitmap(cropWidth, cropHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(cropped))
        {
            graphics.DrawImage(
                sourceBitmap,
                new System.Drawing.Rectangle(0, 0, cropWidth, cropHeight),
                new System.Drawing.Rectangle(cropX, cropY, cropWidth, cropHeight),
                System.Drawing.GraphicsUnit.Pixel);
        }

        // Blur passes its block size clamped to the shared mosaic range. Pixelate only enforces a
        // minimum block of 2.
        using var mosaicized = style == MosaicStyle.Blur
            ? BlurBitmap(cropped, Math.Clamp(blockSize, CaptureAnnotationConstants.MosaicPixelMin, CaptureAnnotationConstants.MosaicPixelMax))
            : PixelateBitmap(cropped, Math.Max(2, blockSize));

        // Stretch.Fill stretches the filtered crop over the whole target shape. Rounding the crop
        // outward means the image can be slightly larger than the rectangle in pixels.
        return new ImageBrush(ScreenGrab.ToBitmapSource(mosaicized!))
        {
            Stretch = Stretch.Fill
        };
    }

    /// <summary>
    /// Pixelates by shrinking the image by the block factor with bilinear averaging, then enlarging
    /// it back with nearest-neighbour sampling. For example, 101x40 with block 8 shrinks to 12x5,
    /// and each of those pixels becomes a flat tile of about 8x8. The caller owns and must dispose
    /// the returned bitmap.
    /// </summary>
    public static System.Drawing.Bitmap PixelateBitmap(System.Drawing.Bitmap source, int blockSize)
    {
        var safeBlock = Math.Max(2, blockSize);
        var downWidth = Math.Max(1, source.Width / safeBlock);
        var downHeight = Math.Max(1, source.Height / safeBlock);

        using var down = new System.Drawing.Bitmap(downWidth, downHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(down))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(source, 0, 0, downWidth, downHeight);
        }

        var output = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(output))
        {
            // Nearest-neighbour sampling with half-pixel offset keeps each small pixel a
            // hard-edged tile aligned to the output edges, without smearing between tiles.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(down, 0, 0, source.Width, source.Height);
        }

        return output;
    }

    /// <summary>
    /// Approximates a blur by repeated down-then-up bilinear resampling. There is one pass per
    /// radius unit, clamped to 1..8, and each pass works on the previous result. The source is
    /// cloned first and left untouched; the caller owns the returned bitmap.
    /// </summary>
    public static System.Drawing.Bitmap BlurBitmap(System.Drawing.Bitmap source, int radius)
    {
        var safeRadius = Math.Clamp(radius, 1, 8);
        var result = (System.Drawing.Bitmap)source.Clone();

        for (var pass = 0; pass < safeRadius; pass++)
        {
            // Not wrapped in using because it becomes the new result once the pass ends.
            var blurred = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(blurred))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // The shrink factor grows per pass (4, 5, 6 …), so radius 3 resamples at 1/4, then
                // 1/5, then 1/6 size, each pass softening further. Math.Max never lowers it below
                // 4 here.
                var scale = Math.Max(2, 4 + pass);
                var downWidth = Math.Max(1, source.Width / scale);
                var downHeight = Math.Max(1, source.Height / scale);

                using var down = new System.Drawing.Bitmap(downWidth, downHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var downGraphics = System.Drawing.Graphics.FromImage(down))
                {
                    downGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    downGraphics.DrawImage(result, 0, 0, downWidth, downHeight);
                }

                graphics.DrawImage(down, 0, 0, source.Width, source.Height);
            }

            // The previous intermediate is released before being replaced, so only one full-size
            // bitmap besides the source stays alive.
            result.Dispose();
            result = blurred;
        }

        return result;
    }

    private static FrameworkElement CreateRectangleVisual(RectangleCaptureAnnotation annotation)
    {
        // Size is floored at 1 so a zero-area drag still yields a visible element. A filled shape
        // uses the stroke color at alpha 85 of 255, so the capture shows through.
        var visual = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(1, annotation.Rect.Width),
            Height = Math.Max(1, annotation.Rect.Height),
            Stroke = new SolidColorBrush(annotation.Color),
            StrokeThickness = annotation.StrokeThickness,
            Fill = annotation.Filled
                ? new SolidColorBrush(WithAlpha(annotation.Color, 85))
                : Brushes.Transparent
        };

        // Canvas attached properties take effect only when the returned element is placed in a
        // Canvas.
        Canvas.SetLeft(visual, annotation.Rect.X);
        Canvas.SetTop(visual, annotation.Rect.Y);
        return visual;
    }

    private static FrameworkElement CreateEllipseVisual(EllipseCaptureAnnotation annotation)
    {
        var visual = new System.Windows.Shapes.Ellipse
        {
            Width = Math.Max(1, annotation.Rect.Width),
            Height = Math.Max(1, annotation.Rect.Height),
            Stroke = new SolidColorBrush(annotation.Color),
            StrokeThickness = annotation.StrokeThickness,
            Fill = annotation.Filled
                ? new SolidColorBrush(WithAlpha(annotation.Color, 85))
                : Brushes.Transparent
        };

        Canvas.SetLeft(visual, annotation.Rect.X);
        Canvas.SetTop(visual, annotation.Rect.Y);
        return visual;
    }

    private static FrameworkElement CreateLineVisual(LineCaptureAnnotation annotation)
    {
        // Endpoints are absolute, so the element stays at the Canvas origin and the line is drawn
        // at its real coordinates.
        return new System.Windows.Shapes.Line
        {
            X1 = annotation.Start.X,
            Y1 = annotation.Start.Y,
            X2 = annotation.End.X,
            Y2 = annotation.End.Y,
            Stroke = new SolidColorBrush(annotation.Color),
            StrokeThickness = annotation.StrokeThickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    private static FrameworkElement CreateArrowVisual(ArrowCaptureAnnotation annotation)
    {
        var brush = new SolidColorBrush(annotation.Color);
        // The arrow's size comes from the outline geometry. This thin pen with round joins only
        // softens the outline's sharp corners.
        const double cornerStrokeThickness = 0.35;

        var visual = new Path
        {
            Data = BuildTaperedArrowGeometry(annotation.Start, annotation.End, annotation.StrokeThickness),
            Fill = brush,
            Stroke = brush,
            StrokeThickness = cornerStrokeThickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            SnapsToDevicePixels = false
        };
        // Snapping, layout rounding and aliased edges are turned off so the tapered outline keeps
        // anti-aliased sub-pixel edges.
        visual.UseLayoutRounding = false;
        RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
        return visual;
    }

    private static FrameworkElement CreateBrushVisual(BrushCaptureAnnotation annotation)
    {
        var path = new Path
        {
            Data = BuildSmoothStrokeGeometry(annotation.Points),
            Stroke = new SolidColorBrush(annotation.Color),
            StrokeThickness = annotation.StrokeThickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeMiterLimit = 2,
            SnapsToDevicePixels = false
        };
        path.UseLayoutRounding = false;
        RenderOptions.SetEdgeMode(path, EdgeMode.Unspecified);
        return path;
    }

    // Bridges input samples with one cubic Bezier per segment using Catmull-Rom control points.
    private static Geometry BuildSmoothStrokeGeometry(IReadOnlyList<Point> points)
    {
        // Empty input draws nothing. A single point becomes a tiny circle, which the round-capped
        // stroke shows as a dot about the stroke's width.
        if (points.Count == 0)
        {
            return Geometry.Empty;
        }

        if (points.Count == 1)
        {
            return new EllipseGeometry(points[0], 0.5, 0.5);
        }

        var figure = new PathFigure
        {
            StartPoint = points[0],
            IsFilled = false,
            IsClosed = false
        };

        if (points.Count == 2)
        {
            figure.Segments.Add(new LineSegment(points[1], isStroked: true));
        }
        else
        {
            for (var i = 0; i < points.Count - 1; i++)
            {
                // Indices are clamped at both ends, so the first and last samples act as their own
                // neighbours. For (0,0),(10,0),(20,10) the first segment gets c1 = (1.67, 0) and
                // c2 = (6.67, -1.67). The curve still passes through every sample.
                var p0 = points[Math.Max(i - 1, 0)];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = points[Math.Min(i + 2, points.Count - 1)];

                var c1 = new Point(
                    p1.X + (p2.X - p0.X) / 6.0,
                    p1.Y + (p2.Y - p0.Y) / 6.0);
                var c2 = new Point(
                    p2.X - (p3.X - p1.X) / 6.0,
                    p2.Y - (p3.Y - p1.Y) / 6.0);

                figure.Segments.Add(new BezierSegment(c1, c2, p2, isStroked: true));
            }
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Frozen geometry is read-only and can be shared across threads.
        geometry.Freeze();
        return geometry;
    }

    private static FrameworkElement CreateTextVisual(TextCaptureAnnotation annotation)
    {
        var block = new TextBlock
        {
            Text = annotation.Text,
            Foreground = new SolidColorBrush(annotation.Color),
            FontSize = annotation.FontSize,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent
        };

        Canvas.SetLeft(block, annotation.Location.X);
        Canvas.SetTop(block, annotation.Location.Y);
        return block;
    }

    private static FrameworkElement CreateSequenceVisual(SequenceCaptureAnnotation annotation)
    {
        // The badge diameter follows the font size with a floor of 18. FontSize 16 gives a 22-unit
        // circle and an 11.2-point number.
        var size = Math.Max(18, annotation.FontSize + 6);
        var grid = new Grid
        {
            Width = size,
            Height = size
        };

        // Inside the Grid, the ellipse stretches to the full badge size behind the centered
        // number.
        grid.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = new SolidColorBrush(annotation.Color),
            Stroke = Brushes.White,
            StrokeThickness = 1.5
        });

        grid.Children.Add(new TextBlock
        {
            Text = annotation.Number.ToString(),
            Foreground = Brushes.White,
            FontSize = Math.Max(10, annotation.FontSize * 0.7),
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        // Offsetting by half the size centers the badge on Location instead of placing its corner
        // there.
        Canvas.SetLeft(grid, annotation.Location.X - size / 2.0);
        Canvas.SetTop(grid, annotation.Location.Y - size / 2.0);
        return grid;
    }

    private static FrameworkElement CreateMosaicRectVisual(
        MosaicCaptureAnnotation annotation,
        Func<Rect, int, MosaicStyle, Brush>? mosaicBrushFactory)
    {
        // The factory is given the annotation's own rectangle, block size and style. A null
        // factory or a null result falls back to the flat color.
        var brush = mosaicBrushFactory?.Invoke(annotation.Rect, annotation.BlockSize, annotation.Style) ?? new SolidColorBrush(MosaicFallbackColor);
        var visual = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(1, annotation.Rect.Width),
            Height = Math.Max(1, annotation.Rect.Height),
            Fill = brush,
            Stroke = Brushes.Transparent
        };

        Canvas.SetLeft(visual, annotation.Rect.X);
        Canvas.SetTop(visual, annotation.Rect.Y);
        return visual;
    }

    private static FrameworkElement CreateMosaicBrushVisual(
        MosaicBrushCaptureAnnotation annotation,
        Func<Rect, int, MosaicStyle, Brush>? mosaicBrushFactory)
    {
        // With no points, there are no bounds to compute. An invisible 1x1 placeholder is
        // returned, so callers still get an element.
        if (annotation.Points.Count == 0)
        {
            return new System.Windows.Shapes.Ellipse
            {
                Width = 1,
                Height = 1,
                Opacity = 0
            };
        }

        // The mosaic brush covers the whole padded bounding box of the stroke. The mask below
        // limits what is actually seen.
        var bounds = BoundsOf(annotation.Points, annotation.BrushSize);
        var brush = mosaicBrushFactory?.Invoke(bounds, annotation.BlockSize, annotation.Style) ?? new SolidColorBrush(MosaicFallbackColor);

        var container = new Canvas
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
            ClipToBounds = true
        };

        var mosaicRect = new System.Windows.Shapes.Rectangle
        {
            Width = container.Width,
            Height = container.Height,
            Fill = brush
        };
        container.Children.Add(mosaicRect);

        // Points are shifted into container-local coordinates. The stroke's color does not matter,
        // because an opacity mask uses only alpha.
        var strokeGeometry = new Polyline
        {
            Points = new PointCollection(annotation.Points.Select(p => new Point(p.X - bounds.X, p.Y - bounds.Y))),
            Stroke = Brushes.White,
            StrokeThickness = annotation.BrushSize,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        // Only pixels under the stroke show the mosaic. The box was padded by half the brush size,
        // which is the stroke's own overhang, so the stroke's drawn extent roughly matches the
        // container that the mask brush fills.
        container.OpacityMask = new VisualBrush(strokeGeometry);

        Canvas.SetLeft(container, bounds.X);
        Canvas.SetTop(container, bounds.Y);
        return container;
    }

    /// <summary>
    /// Takes the min/max over all points, padded by half of pad on each side, with width and height
    /// at least 1. Points (10,20) and (30,25) with pad 10 give Rect(5, 15, 30, 15). It needs at
    /// least one point, because Min and Max throw on an empty sequence.
    /// </summary>
    private static Rect BoundsOf(IReadOnlyList<Point> points, double pad)
    {
        var minX = points.Min(p => p.X) - pad / 2;
        var minY = points.Min(p => p.Y) - pad / 2;
        var maxX = points.Max(p => p.X) + pad / 2;
        var maxY = points.Max(p => p.Y) + pad / 2;

        return new Rect(
            minX,
            minY,
            Math.Max(1, maxX - minX),
            Math.Max(1, maxY - minY));
    }

    /// <summary>
    /// Replaces only the alpha and keeps the color's RGB channels.
    /// </summary>
    private static Color WithAlpha(Color color, byte alpha)
    {
        return Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    public static StreamGeometry BuildArrowGeometry(Point start, Point end)
    {
        // Builds the arrow with a stroke of 4.
        return BuildTaperedArrowGeometry(start, end, 4);
    }

    /// <summary>
    /// Filled arrow outline: a shaft that widens from a thin tail, then a head that ends in a point at <paramref name="end"/>.
    /// </summary>
    public static StreamGeometry BuildTaperedArrowGeometry(Point start, Point end, double stroke)
    {
        var geometry = new StreamGeometry
        {
            FillRule = FillRule.Nonzero
        };

        using var ctx = geometry.Open();

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // An arrow shorter than half a unit has no usable direction, so an empty frozen geometry
        // is returned instead of dividing by a near-zero length.
        if (length < 0.5)
        {
            ctx.Close();
            geometry.Freeze();
            return geometry;
        }

        // (ux, uy) is the unit direction from start to end. (px, py) is that direction turned 90
        // degrees and is used to offset the outline to each side.
        var ux = dx / length;
        var uy = dy / length;
        var px = -uy;
        var py = ux;

        // For stroke 4 and length 100, the head width is 11.7, the head length is 13.4, the tail
        // width is 0.56 and the shaft width is about 3.74.
        var headWidth = Math.Max(stroke * 1.55 + 5.5, 7.5);
        // The head length is capped at 45% of the arrow. With length 20 and stroke 4 it is 9, not
        // 13.4.
        var headLength = Math.Min(Math.Max(6 + stroke * 1.85, 9), length * 0.45);
        var tailWidth = Math.Max(0.55, stroke * 0.14);
        var shaftWidth = headWidth * (0.22 + Math.Min(stroke, 6) * 0.025);

        // The head base sits at least 52% of the way along, so short arrows keep a shaft. It lies
        // at 86.6 for length 100 and at 11 for length 20.
        var distToHeadBase = Math.Max(length - headLength, length * 0.52);
        var headBaseX = start.X + ux * distToHeadBase;
        var headBaseY = start.Y + uy * distToHeadBase;

        // The curved taper ends 56% of the way to the head base. Its control point sits at 34% of
        // that distance, which gives the tail a concave flare.
        var shaftEndDist = distToHeadBase * 0.56;
        var shaftEndX = start.X + ux * shaftEndDist;
        var shaftEndY = start.Y + uy * shaftEndDist;

        var taperCtrlX = start.X + ux * shaftEndDist * 0.34;
        var taperCtrlY = start.Y + uy * shaftEndDist * 0.34;

        var halfTail = tailWidth / 2;
        var halfShaft = shaftWidth / 2;
        var halfHead = headWidth / 2;

        // The outline goes up one side from the tail, through the head base corner, to the tip,
        // then back down the other side. Between shaftEnd and the head base the sides widen in a
        // straight line.
        ctx.BeginFigure(new Point(start.X + px * halfTail, start.Y + py * halfTail), isFilled: true, isClosed: true);
        ctx.QuadraticBezierTo(
            new Point(taperCtrlX + px * halfShaft * 0.55, taperCtrlY + py * halfShaft * 0.55),
            new Point(shaftEndX + px * halfShaft, shaftEndY + py * halfShaft),
            isStroked: true,
            isSmoothJoin: true);
        ctx.LineTo(new Point(headBaseX + px * halfHead, headBaseY + py * halfHead), isStroked: true, isSmoothJoin: true);
        ctx.LineTo(end, isStroked: true, isSmoothJoin: true);
        ctx.LineTo(new Point(headBaseX - px * halfHead, headBaseY - py * halfHead), isStroked: true, isSmoothJoin: true);
        ctx.LineTo(new Point(shaftEndX - px * halfShaft, shaftEndY - py * halfShaft), isStroked: true, isSmoothJoin: true);
        ctx.QuadraticBezierTo(
            new Point(taperCtrlX - px * halfShaft * 0.55, taperCtrlY - py * halfShaft * 0.55),
            new Point(start.X - px * halfTail, start.Y - py * halfTail),
            isStroked: true,
            isSmoothJoin: true);

        // Closing the context commits the figure before the geometry is frozen.
        ctx.Close();
        geometry.Freeze();
        return geometry;
    }
}
