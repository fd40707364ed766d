/*
 * Static helpers for screen capture and image handling. They capture, crop, clone and vertically
 * stitch GDI+ bitmaps in 32bpp ARGB, encode them as PNG or JPEG, convert them to frozen WPF
 * BitmapSources and copy them to the clipboard. Two routines convert points between device pixels
 * and WPF DIPs through a visual's presentation source. EstimateVerticalScrollDelta copies the raw
 * pixels of two equal-sized frames and finds the upward shift at which sampled pixels match best.
 * RegionRecorder uses CaptureRegion, CloneBitmap and EncodeJpeg for each recorded frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawPixelFormat = System.Drawing.Imaging.PixelFormat;
using WpfPoint = System.Windows.Point;
using WpfPixelFormat = System.Windows.Media.PixelFormat;
using DrawRectangle = System.Drawing.Rectangle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Color = System.Drawing.Color;

namespace PelreLin.Desktop.Capture;

public static class ScreenGrab
{
    public static ScreenRect VirtualScreenPx()
    {
        // The virtual screen spans all monitors, so Left and Top can be negative when a monitor
        // lies left of or above the primary one.
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        return new ScreenRect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    public static Bitmap CaptureRegion(ScreenRect region)
    {
        if (region.IsEmpty)
            throw new ArgumentException("Empty capture region", nameof(region));

        var bmp = new Bitmap(region.Width, region.Height, DrawPixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            // Copies from screen coordinates at the region's origin to the bitmap's top-left
            // corner. The caller owns the returned bitmap.
            g.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height), CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch
        {
            // The bitmap is disposed before rethrowing, so a failed capture does not leak it.
            bmp.Dispose();
            throw;
        }
    }

    public static void SavePng(Bitmap bitmap, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        bitmap.Save(path, ImageFormat.Png);
    }

    public static Bitmap CloneBitmap(Bitmap source) =>
        source.Clone(new Rectangle(0, 0, source.Width, source.Height), DrawPixelFormat.Format32bppArgb);

    public static Bitmap CropFromVirtual(Bitmap virtualDesktop, ScreenRect virtualBounds, ScreenRect region)
    {
        if (virtualDesktop == null)
            throw new ArgumentNullException(nameof(virtualDesktop));
        if (region.IsEmpty)
            throw new ArgumentException("Empty capture region", nameof(region));

        // Converts the region from screen coordinates to bitmap coordinates. For example, with the
        // virtual screen at X −1920, a region at X 100 maps to column 2020.
        var relative = new DrawRectangle(
            region.X - virtualBounds.X,
            region.Y - virtualBounds.Y,
            region.Width,
            region.Height);
        var available = new DrawRectangle(0, 0, virtualDesktop.Width, virtualDesktop.Height);
        // The region is clipped to the bitmap, so partial overlap returns a smaller image than
        // requested, and no overlap at all throws.
        var visible = DrawRectangle.Intersect(available, relative);
        if (visible.Width <= 0 || visible.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(region), "Region is outside the frozen desktop.");

        return virtualDesktop.Clone(visible, DrawPixelFormat.Format32bppArgb);
    }

    public static Bitmap CropVertical(Bitmap source, int startY, int height)
    {
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        // The start row is clamped into the bitmap and the height to the rows that remain. With a
        // height of 100, startY 90 and height 50 give 10 rows; startY 150 gives row 99 and 1 row.
        var y = Math.Clamp(startY, 0, Math.Max(0, source.Height - 1));
        var visibleHeight = Math.Clamp(height, 1, source.Height - y);
        return source.Clone(new Rectangle(0, y, source.Width, visibleHeight), DrawPixelFormat.Format32bppArgb);
    }

    public static Bitmap StitchVertical(IReadOnlyList<Bitmap> segments)
    {
        if (segments.Count == 0)
            throw new ArgumentException("At least one bitmap segment is required.", nameof(segments));

        // The result is as wide as the widest segment, so narrower segments leave transparent
        // space on the right. Its height is the sum of all segment heights.
        var width = segments.Max(segment => segment.Width);
        var height = segments.Sum(segment => segment.Height);
        var result = new Bitmap(width, height, DrawPixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(result);
        graphics.Clear(Color.Transparent);
        var y = 0;
        foreach (var segment in segments)
        {
            // Segments are stacked top to bottom in list order at their native size.
            graphics.DrawImageUnscaled(segment, 0, y);
            y += segment.Height;
        }

        return result;
    }

    public static void CopyToClipboard(Bitmap bitmap)
    {
        // Goes through a PNG round trip to get a frozen BitmapSource.
        Clipboard.SetImage(ToBitmapSource(bitmap));
    }

    public static byte[] EncodeJpeg(Bitmap bitmap, long quality = 75)
    {
        // First throws if no JPEG encoder is installed.
        var encoder = ImageCodecInfo.GetImageEncoders().First(encoder => encoder.FormatID == ImageFormat.Jpeg.Guid);
        using var encoderParameters = new EncoderParameters(1);
        encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        using var stream = new MemoryStream();
        bitmap.Save(stream, encoder, encoderParameters);
        return stream.ToArray();
    }

    /// <summary>Returns positive scroll delta in pixels when curr content moved up from prev.</summary>
    public static int EstimateVerticalScrollDelta(Bitmap previous, Bitmap current)
    {
        // Frames of different size, or frames narrower or shorter than 24 px, give 0, meaning no
        // scroll was found.
        if (previous.Width != current.Width || previous.Height != current.Height)
            return 0;

        var width = previous.Width;
        var height = previous.Height;
        if (width < 24 || height < 24)
            return 0;

        // In Format32bppArgb each row is exactly width × 4 bytes, which matches the buffers from
        // CopyPixels.
        var stride = width * 4;
        var prevPixels = CopyPixels(previous);
        var currPixels = CopyPixels(current);

        // The baseline is the unshifted mean difference. Below 4 the frames are treated as
        // unchanged.
        var baseline = SampleDifference(prevPixels, currPixels, stride, width, height, delta: 0);
        if (baseline < 4d)
            return 0;

        // Candidate shifts run in even steps from 12 up to this bound. A height of 600 gives
        // min(588, 300) = 300, and a height of 30 gives min(18, 24) = 18.
        var maxDelta = Math.Min(height - 12, Math.Max(24, height / 2));
        var bestDelta = 0;
        var bestScore = double.MaxValue;

        for (var delta = 12; delta <= maxDelta; delta += 2)
        {
            var score = SampleDifference(prevPixels, currPixels, stride, width, height, delta);
            // The strict comparison means ties keep the smaller shift.
            if (score < bestScore)
            {
                bestScore = score;
                bestDelta = delta;
            }
        }

        // A shift is accepted only when its mean difference is at most 16; otherwise the result is
        // 0.
        return bestScore <= 16 ? bestDelta : 0;
    }

    public static WpfPoint DipToDevice(System.Windows.Media.Visual visual, WpfPoint dip)
    {
        var source = PresentationSource.FromVisual(visual);
        // Without a presentation source, for example when the visual is not shown, the point is
        // returned unchanged.
        if (source?.CompositionTarget == null)
            return dip;
        return source.CompositionTarget.TransformToDevice.Transform(dip);
    }

    public static WpfPoint DeviceToDip(System.Windows.Media.Visual visual, WpfPoint device)
    {
        var source = PresentationSource.FromVisual(visual);
        if (source?.CompositionTarget == null)
            return device;
        return source.CompositionTarget.TransformFromDevice.Transform(device);
    }

    public static (double X, double Y, double Width, double Height) VirtualScreenDip(System.Windows.Media.Visual visual)
    {
        var px = VirtualScreenPx();
        // Both corners are converted, so the width and height come out in DIPs; at 150% scaling,
        // 3840 px becomes 2560 DIP.
        var topLeft = DeviceToDip(visual, new WpfPoint(px.X, px.Y));
        var bottomRight = DeviceToDip(visual, new WpfPoint(px.X + px.Width, px.Y + px.Height));
        return (topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
    }

    public static BitmapSource ToBitmapSource(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        stream.Position = 0;
        // OnLoad reads all pixels before the stream is disposed, and Freeze lets the result be
        // used from other threads.
        var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    public static BitmapSource? BitmapSourceFromPngBytes(byte[] pngBytes)
    {
        using var stream = new MemoryStream(pngBytes, writable: false);
        // A stream that is not valid PNG makes the decoder throw; it does not return null.
        var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    private static byte[] CopyPixels(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, DrawPixelFormat.Format32bppArgb);
        try
        {
            // Abs handles a negative stride for bottom-up bitmaps.
            var length = Math.Abs(data.Stride) * bitmap.Height;
            var bytes = new byte[length];
            Marshal.Copy(data.Scan0, bytes, 0, length);
            return bytes;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static double SampleDifference(byte[] previous, byte[] current, int stride, int width, int height, int delta)
    {
        // Compares row y + delta of the previous frame with row y of the current one, so content
        // that moved up by delta lines up; with delta 20, previous row 20 is compared with current
        // row 0.
        var sampleHeight = height - delta;
        if (sampleHeight <= 0)
            return double.MaxValue;

        // Samples a grid of about 48 × 48 points with a step of at least 8; a width of 960 gives a
        // column step of 20.
        var rowStep = Math.Max(8, height / 48);
        var columnStep = Math.Max(8, width / 48);
        long diff = 0;
        var samples = 0;

        for (var y = 0; y < sampleHeight; y += rowStep)
        {
            var previousRow = (y + delta) * stride;
            var currentRow = y * stride;
            for (var x = 0; x < width; x += columnStep)
            {
                var offset = x * 4;
                // Offsets 0 to 2 are blue, green and red in Format32bppArgb memory; alpha is
                // ignored.
                diff += Math.Abs(previous[previousRow + offset] - current[currentRow + offset]);
                diff += Math.Abs(previous[previousRow + offset + 1] - current[currentRow + offset + 1]);
                diff += Math.Abs(previous[previousRow + offset + 2] - current[currentRow + offset + 2]);
                samples += 3;
            }
        }

        // The result is the mean absolute difference per colour channel, from 0 to 255.
        return samples == 0 ? double.MaxValue : (double)diff / samples;
    }
}
