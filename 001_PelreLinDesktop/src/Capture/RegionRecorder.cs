/*
 * Records a fixed screen region to a video or GIF file. Start first tries the native pelrelin_core
 * MP4 recorder, except when GIF is requested. If the native start is not used or fails, it runs a
 * background loop that grabs the region at the configured frame rate and either buffers the frames
 * for a GIF or writes them as JPEGs to an MJPEG AVI writer. StopAsync ends whichever path was
 * started, writes the GIF or finishes the AVI, frees the buffered frames and returns the output
 * path only if that file exists. _nativeStarted and _task record which path is active, and
 * IsRecording, Elapsed, StopAsync and Dispose all branch on them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PelreLin.Desktop.Native;

namespace PelreLin.Desktop.Capture;

public sealed class RegionRecorder : IDisposable
{
    /// <summary>
    /// Cancels the managed capture loop. StopAsync and Dispose cancel it, and only Dispose disposes
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Frames buffered in GIF mode. This class owns them and disposes them after the GIF is saved
    /// or when the object is disposed.
    /// </summary>
    private readonly List<Bitmap> _gifFrames = new();
    private readonly ScreenRect _region;
    private readonly CaptureRecordSettings _settings;
    private readonly string _path;
    private Task? _task;
    private MjpegAviWriter? _aviWriter;
    private DateTime _startedUtc;
    /// <summary>
    /// Path of the file actually written: the .mp4 path after a native start, or the .avi path set
    /// by Loop. OutputPath falls back to the requested path until one of these is set.
    /// </summary>
    private string? _actualPath;
    /// <summary>
    /// True from a successful native start until StopNativeMp4 runs.
    /// </summary>
    private bool _nativeStarted;

    public bool IsRecording
    {
        get
        {
            // The native path asks the library whether it is recording. The managed path counts as
            // recording while the loop task has not completed.
            if (_nativeStarted)
                return PelrelinCoreNative.pelrelin_record_is_active() != 0;
            return _task is { IsCompleted: false };
        }
    }

    public TimeSpan Elapsed
    {
        get
        {
            if (_nativeStarted)
            {
                var ms = PelrelinCoreNative.pelrelin_record_elapsed_ms();
                // If the library reports zero or a negative value, the wall-clock time since Start
                // is used instead.
                if (ms <= 0) return DateTime.UtcNow - _startedUtc;
                return TimeSpan.FromMilliseconds(ms);
            }

            return IsRecording ? DateTime.UtcNow - _startedUtc : TimeSpan.Zero;
        }
    }

    public string? OutputPath => _actualPath ?? _path;
    public ScreenRect Region => _region;

    public RegionRecorder(ScreenRect region, string path, CaptureRecordSettings settings)
    {
        _region = region;
        _settings = settings;
        _path = path;
    }

    public void Start()
    {
        // Calling Start while either path is active returns without effect.
        if (_task != null || _nativeStarted)
            return;

        // The null-forgiving operator assumes _path contains a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _startedUtc = DateTime.UtcNow;

        // GIF always uses the managed loop. Any other format tries native MP4 first and falls back
        // to the managed AVI loop when that fails.
        if (!_settings.Format.Equals("gif", StringComparison.OrdinalIgnoreCase) && TryStartNativeMp4())
            return;

        var token = _cts.Token;
        // Passing the token to Task.Run as well means the task ends as cancelled if cancellation
        // comes before it starts, which is why StopAsync catches OperationCanceledException.
        _task = Task.Run(() => Loop(token), token);
    }

    public async Task<string?> StopAsync()
    {
        if (_nativeStarted)
            return await Task.Run(StopNativeMp4).ConfigureAwait(false);

        if (_task == null)
            return null;

        // After cancellation the loop exits once its current frame or wait is done, and awaiting
        // the task guarantees no more frames are added before saving.
        _cts.Cancel();
        try
        {
            await _task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            if (_settings.Format.Equals("gif", StringComparison.OrdinalIgnoreCase))
            {
                _actualPath = Path.ChangeExtension(_path, ".gif");
                // The GIF playback rate is clamped to 5 to 30 fps; for example, a setting of 2
                // becomes 5.
                SaveGif(_actualPath, _gifFrames, Math.Clamp(_settings.Fps, 5, 30));
            }
            else
            {
                _aviWriter?.Finish();
                // The result is null when no AVI writer was created, for example if Loop failed
                // before constructing it.
                _actualPath = _aviWriter != null
                    ? Path.ChangeExtension(_path, ".avi")
                    : null;
            }
        }
        finally
        {
            // The finally block releases the writer and every buffered frame even if SaveGif or
            // Finish throws, and clears _task.
            _aviWriter?.Dispose();
            _aviWriter = null;
            foreach (var bmp in _gifFrames)
                bmp.Dispose();
            _gifFrames.Clear();
            _task = null;
        }

        // A path is returned only for a file that exists on disk; otherwise the result is null.
        return _actualPath != null && File.Exists(_actualPath) ? _actualPath : null;
    }

    public void Dispose()
    {
        if (_nativeStarted)
        {
            // Errors from the native stop are swallowed so that Dispose itself does not throw.
            try { StopNativeMp4(); } catch { }
        }

        if (_task != null)
        {
            _cts.Cancel();
            // Waits at most 2 seconds for the loop to end before releasing the writer and frames.
            try { _task.Wait(2000); } catch { }
            _aviWriter?.Dispose();
            foreach (var bmp in _gifFrames)
                bmp.Dispose();
        }

        _cts.Dispose();
    }

    private bool TryStartNativeMp4()
    {
        try
        {
            // The native recorder writes to the requested path with its extension replaced by
            // .mp4.
            var mp4Path = Path.ChangeExtension(_path, ".mp4");
            // Values are clamped before crossing to native code: fps to 5 to 60, and bitrate to 1
            // to 50 Mbps converted to bits per second, so 8 becomes 8,000,000. The codec "h265",
            // in any case, selects HEVC; any other value leaves Hevc at 0.
            var config = new PelrelinRecordConfigNative
            {
                X = _region.X,
                Y = _region.Y,
                Width = _region.Width,
                Height = _region.Height,
                Fps = (uint)Math.Clamp(_settings.Fps, 5, 60),
                BitrateBps = (uint)(Math.Clamp(_settings.BitrateMbps, 1, 50) * 1_000_000),
                Hevc = _settings.Codec.Equals("h265", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                SystemAudio = _settings.SystemAudio ? 1 : 0,
                Microphone = _settings.Microphone ? 1 : 0,
            };

            // The path is passed as NUL-terminated UTF-8. A nonzero return code means the start
            // failed, and the caller then uses the managed loop.
            var rc = PelrelinCoreNative.pelrelin_record_start(ref config, PelrelinCoreNative.ToUtf8Nul(mp4Path));
            if (rc != 0)
                return false;

            _nativeStarted = true;
            _actualPath = mp4Path;
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private string? StopNativeMp4()
    {
        try
        {
            var rc = PelrelinCoreNative.pelrelin_record_stop();
            // The flag is cleared whether or not the stop succeeded.
            _nativeStarted = false;
            if (rc == 0 && _actualPath != null && File.Exists(_actualPath))
                return _actualPath;
        }
        catch
        {
            _nativeStarted = false;
        }

        // Even after a nonzero return code or an exception, a file that exists and is not empty is
        // still returned.
        return _actualPath != null && File.Exists(_actualPath) && new FileInfo(_actualPath).Length > 0
            ? _actualPath
            : null;
    }

    private void Loop(CancellationToken token)
    {
        // Uses the same fps clamp as the native path; at 30 fps the interval is about 33.3 ms.
        var fps = Math.Clamp(_settings.Fps, 5, 60);
        var interval = TimeSpan.FromMilliseconds(1000.0 / fps);
        var gifMode = _settings.Format.Equals("gif", StringComparison.OrdinalIgnoreCase);

        if (!gifMode)
        {
            var aviPath = Path.ChangeExtension(_path, ".avi");
            _actualPath = aviPath;
            // The AVI writer is created on the loop thread before the first frame, sized to the
            // region.
            _aviWriter = new MjpegAviWriter(aviPath, _region.Width, _region.Height, fps);
        }

        while (!token.IsCancellationRequested)
        {
            var loopStart = DateTime.UtcNow;
            try
            {
                using var bmp = ScreenGrab.CaptureRegion(_region);
                if (gifMode)
                {
                    // Buffering stops at fps × 120 frames, which is two minutes' worth; at 30 fps
                    // that is 3600 frames. Later frames are dropped, but the loop keeps running
                    // until cancelled.
                    if (_gifFrames.Count < fps * 120)
                        _gifFrames.Add(ScreenGrab.CloneBitmap(bmp));
                }
                else
                {
                    // JPEG quality follows the bitrate setting: 4 Mbps or less gives 72, 16 or
                    // more gives 95, and anything else gives 88, so 8 Mbps gives 88.
                    var jpeg = ScreenGrab.EncodeJpeg(bmp, quality: _settings.BitrateMbps switch
                    {
                        <= 4 => 72,
                        >= 16 => 95,
                        _ => 88,
                    });
                    _aviWriter?.WriteFrameJpeg(jpeg);
                }
            }
            catch
            {
                // skip bad frame
            }

            var elapsed = DateTime.UtcNow - loopStart;
            var delay = interval - elapsed;
            // Waiting on the token's handle lets a cancellation wake the loop at once. When a
            // capture took longer than the interval, the next frame starts with no wait.
            if (delay > TimeSpan.Zero)
                token.WaitHandle.WaitOne(delay);
        }
    }

    private static void SaveGif(string path, IReadOnlyList<Bitmap> frames, int fps)
    {
        // With no frames, no file is written.
        if (frames.Count == 0)
            return;

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        var encoder = GetEncoder(ImageFormat.Gif) ?? throw new InvalidOperationException("GIF encoder unavailable");

        using var first = (Bitmap)frames[0].Clone();
        // The frame delay (in 1/100 s, one per frame) follows fps, and a loop count of 0 repeats
        // for ever.
        var delay = Math.Max(2, (int)Math.Round(100.0 / Math.Max(1, fps)));
        first.SetPropertyItem(GifProperty(0x5100, 4, Enumerable.Range(0, frames.Count).SelectMany(_ => BitConverter.GetBytes(delay)).ToArray()));
        first.SetPropertyItem(GifProperty(0x5101, 3, BitConverter.GetBytes((short)0)));
        var encParams = new EncoderParameters(1);
        // The GDI+ multi-frame sequence: save the first frame with MultiFrame, add each later
        // frame with FrameDimensionTime, then Flush to close the file.
        encParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
        first.Save(stream, encoder, encParams);

        encParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionTime);
        for (var i = 1; i < frames.Count; i++)
        {
            // Each frame is cloned for encoding, and the clone is disposed after it has been
            // added.
            using var frame = (Bitmap)frames[i].Clone();
            first.SaveAdd(frame, encParams);
        }

        encParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
        first.SaveAdd(encParams);
    }

    private static PropertyItem GifProperty(int id, short type, byte[] value)
    {
        // PropertyItem has no public constructor, so an uninitialized instance is created and
        // every field is filled in.
        var item = (PropertyItem)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(PropertyItem));
        item.Id = id;
        item.Type = type;
        item.Len = value.Length;
        item.Value = value;
        return item;
    }

    private static ImageCodecInfo? GetEncoder(ImageFormat format) =>
        ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
}
