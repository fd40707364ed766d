/*
 * Records a long screenshot of one fixed screen region while the user scrolls its content. Start
 * grabs the first frame, then a dispatcher timer polls the region every 350 ms and measures how
 * far the content moved against the last accepted frame. It keeps only the newly revealed bottom
 * strip. Strips accumulate in order, and SaveAsync stitches them vertically into one PNG. Ticks do
 * nothing until Start has run, and Dispose releases the reference frame and every stored strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PelreLin.Desktop.Capture;

public sealed class LongCaptureSession : IDisposable
{
    private const int TickMs = 350;
    /// <summary>
    /// Cap on the stitched height in pixels. Once it is reached the timer stops, and the strip that
    /// crosses it is trimmed to fit.
    /// </summary>
    private const int MaxCanvasHeight = 40000;
    private readonly ScreenRect _region;
    private readonly List<Bitmap> _segments = [];
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Reference frame for scroll estimation. It is replaced only when a strip is accepted, so
    /// ticks with no movement keep comparing against the same image.
    /// </summary>
    private Bitmap? _lastAcceptedFrame;

    /// <summary>
    /// Raised with (frame count, total stitched height) after the first frame and after each
    /// accepted strip.
    /// </summary>
    public event Action<int, int>? ProgressChanged;

    public LongCaptureSession(ScreenRect region)
    {
        _region = region;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
        _timer.Tick += OnTick;
    }

    public bool IsStarted { get; private set; }

    public int FrameCount { get; private set; }

    public int TotalHeight { get; private set; }

    public void Start()
    {
        if (IsStarted)
        {
            return;
        }

        // The grab is disposed when Start returns, so it is cloned twice: one copy becomes the
        // comparison reference and the other the first segment, and Dispose can free each on its
        // own.
        using var first = ScreenGrab.CaptureRegion(_region);
        _lastAcceptedFrame = ScreenGrab.CloneBitmap(first);
        _segments.Add(ScreenGrab.CloneBitmap(first));
        FrameCount = 1;
        TotalHeight = first.Height;
        IsStarted = true;
        ProgressChanged?.Invoke(FrameCount, TotalHeight);
        _timer.Start();
    }

    public async Task<string?> SaveAsync(string path)
    {
        // Stopping the timer first means no tick appends to _segments while the background stitch
        // reads it. IsStarted stays true, so a later Start will not resume capture.
        _timer.Stop();
        if (!IsStarted || _segments.Count == 0)
        {
            return null;
        }

        // Stitching and encoding run on the thread pool. The segments are not released here; the
        // caller must still Dispose the session.
        await Task.Run(() =>
        {
            using var canvas = ScreenGrab.StitchVertical(_segments);
            ScreenGrab.SavePng(canvas, path);
        });

        return path;
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        _lastAcceptedFrame?.Dispose();
        _lastAcceptedFrame = null;
        foreach (var segment in _segments)
        {
            segment.Dispose();
        }

        _segments.Clear();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!IsStarted || _lastAcceptedFrame is null)
        {
            return;
        }

        try
        {
            using var current = ScreenGrab.CaptureRegion(_region);
            var delta = ScreenGrab.EstimateVerticalScrollDelta(_lastAcceptedFrame, current);
            // A zero or negative delta means no downward scroll was detected, so the tick is
            // skipped and the reference frame is kept.
            if (delta <= 0)
            {
                return;
            }

            if (TotalHeight >= MaxCanvasHeight)
            {
                _timer.Stop();
                return;
            }

            // Clamped first to the frame height, then to the remaining budget. With an 800 px
            // frame, delta 120 and TotalHeight 39950, the strip becomes 50 px, and the next tick
            // that sees movement stops the timer.
            var clampedDelta = Math.Min(delta, current.Height);
            clampedDelta = Math.Min(clampedDelta, MaxCanvasHeight - TotalHeight);
            if (clampedDelta <= 0)
            {
                _timer.Stop();
                return;
            }

            // Newly revealed content sits at the bottom, so the strip is the last clampedDelta
            // rows of the current frame.
            using var segment = ScreenGrab.CropVertical(current, current.Height - clampedDelta, clampedDelta);
            _segments.Add(ScreenGrab.CloneBitmap(segment));
            _lastAcceptedFrame.Dispose();
            _lastAcceptedFrame = ScreenGrab.CloneBitmap(current);
            FrameCount++;
            TotalHeight += clampedDelta;
            ProgressChanged?.Invoke(FrameCount, TotalHeight);
        }
        catch
        {
            // 单帧截图失败不影响已采集的片段
        }
    }
}
