/*
 * Drives screen capture: it freezes the desktop under a region overlay, then saves, copies or pins
 * a screenshot, starts a region recording, or opens a long-capture session, depending on what the
 * overlay reports. Overlay events go through OnOverlayActionChosen to a deferred HandleAction.
 * Recording runs through a RegionRecorder that a 250 ms timer polls for elapsed time until
 * StopRecordingAsync finishes it. Every saved file enters a newest-first history kept as JSON
 * under AppData and kept in step with the videos folder. Orb hiding and settings persistence only
 * take effect once BindOrb and BindConfig have been called, and both share state through
 * _orbWasVisible and the bound config object.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PelreLin.Desktop.Services;
using WinForms = System.Windows.Forms;

namespace PelreLin.Desktop.Capture;

/// <summary>
/// Tracks the open overlay, recorder, long-capture window and session, and history window in
/// nullable fields; their Closed handlers or finish paths clear them, and Dispose closes whatever
/// is still open.
/// </summary>
public sealed class CaptureService : IDisposable
{
    private readonly LoggingService _log;
    private readonly string _shotsDir;
    private readonly string _videosDir;
    /// <summary>
    /// The history JSON lives under the roaming AppData folder, apart from the Pictures and Videos
    /// output folders.
    /// </summary>
    private readonly string _historyPath;
    /// <summary>
    /// Started in StartRecord and stopped by StopRecordingAsync before it awaits, so ticks only run
    /// during a live recording.
    /// </summary>
    private readonly DispatcherTimer _recTimer;
    private RegionOverlayWindow? _overlay;
    private RegionRecorder? _recorder;
    private LongCaptureWindow? _longCaptureWindow;
    private LongCaptureSession? _longCaptureSession;
    private RecordingHistoryWindow? _historyWindow;
    /// <summary>
    /// Newest-first capture list; AddHistory and LoadHistory cap it at 30 entries, while
    /// SyncDiskRecordings caps it at 60 after an import.
    /// </summary>
    private readonly List<CaptureHistoryItem> _history = new();
    /// <summary>
    /// Holds open pinned windows so Dispose can close them; each removes itself when closed.
    /// </summary>
    private readonly List<PinnedCaptureWindow> _pinnedWindows = new();
    /// <summary>
    /// Set only when MaybeHideOrb actually hid a visible orb and cleared by RestoreOrb, so
    /// restoring never shows an orb that was already hidden before capture.
    /// </summary>
    private bool _orbWasVisible;

    /// <summary>
    /// Bound by BindOrb; while either callback is null, hiding and restoring the orb are skipped.
    /// </summary>
    private Func<bool>? _getOrbVisible;
    private Action<bool>? _setOrbVisible;
    /// <summary>
    /// Bound by BindConfig; while null, PersistSettings does nothing and settings live only in
    /// these properties.
    /// </summary>
    private AppConfig? _appConfig;
    private ConfigService? _configService;

    public event Action? HistoryChanged;
    public event Action<bool, TimeSpan>? RecordingStateChanged;

    /// <summary>
    /// These defaults apply until BindConfig copies the stored config values over them.
    /// </summary>
    public int RecordFps { get; set; } = 30;
    public bool HideOrbOnCapture { get; set; } = true;
    public bool HideOrbOnRecord { get; set; } = true;
    public bool RecordSystemAudio { get; set; } = true;
    public string VideoCodec { get; set; } = "h264";
    public int BitrateMbps { get; set; } = 8;
    public string RecordFormat { get; set; } = "mp4";

    /// <summary>
    /// Creates both output folders up front and loads history before the timer exists; LoadHistory
    /// logs its own failures rather than throwing.
    /// </summary>
    public CaptureService(LoggingService log)
    {
        _log = log;
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        _shotsDir = Path.Combine(pictures, "PelreLin");
        _videosDir = Path.Combine(videos, "PelreLin");
        Directory.CreateDirectory(_shotsDir);
        Directory.CreateDirectory(_videosDir);
        _historyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreLin", "capture-history.json");
        LoadHistory();
        // At 250 ms the elapsed time is reported four times a second; a tick with no running
        // recorder does nothing.
        _recTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _recTimer.Tick += (_, _) =>
        {
            if (_recorder is { IsRecording: true })
            {
                var elapsed = _recorder.Elapsed;
                RecordingStateChanged?.Invoke(true, elapsed);
                _overlay?.OnRecordingTick(true, elapsed);
            }
        };
    }

    /// <summary>
    /// Exposes the live list itself, so callers watch HistoryChanged to learn when it changes.
    /// </summary>
    public IReadOnlyList<CaptureHistoryItem> History => _history;
    public bool IsRecording => _recorder?.IsRecording == true;
    public AppConfig? Config => _appConfig;
    public string ShotsDirectory => _shotsDir;
    public string VideosDirectory => _videosDir;

    public void ApplyHistoryTheme() => _historyWindow?.ApplyHubChrome();

    public bool RecordMicrophone { get; set; }

    /// <summary>
    /// Builds a new settings object on each read from the current properties, which is how the
    /// overlay and the recorder receive the latest values.
    /// </summary>
    public CaptureRecordSettings CurrentRecordSettings => new()
    {
        Format = RecordFormat,
        Codec = VideoCodec,
        BitrateMbps = BitrateMbps,
        SystemAudio = RecordSystemAudio,
        Microphone = RecordMicrophone,
        Fps = RecordFps
    };

    /// <summary>
    /// Copies settings chosen in the overlay and saves them; an Fps of zero or less keeps the
    /// current rate, so Fps 0 leaves the default 30. The orb-hiding flags are not part of this
    /// object.
    /// </summary>
    public void ApplyRecordSettings(CaptureRecordSettings settings)
    {
        RecordFormat = settings.Format;
        VideoCodec = settings.Codec;
        BitrateMbps = settings.BitrateMbps;
        RecordSystemAudio = settings.SystemAudio;
        RecordMicrophone = settings.Microphone;
        if (settings.Fps > 0)
            RecordFps = settings.Fps;
        PersistSettings();
    }

    /// <summary>
    /// Reads the capture properties from config without saving; later PersistSettings writes back
    /// into the same config object.
    /// </summary>
    public void BindConfig(AppConfig config, ConfigService configService)
    {
        _appConfig = config;
        _configService = configService;
        HideOrbOnCapture = config.CaptureHideOrbOnCapture;
        HideOrbOnRecord = config.CaptureHideOrbOnRecord;
        RecordSystemAudio = config.CaptureSystemAudio;
        RecordMicrophone = config.CaptureMicrophone;
        RecordFormat = config.CaptureRecordFormat;
        VideoCodec = config.CaptureVideoCodec;
        BitrateMbps = config.CaptureBitrateMbps;
        RecordFps = config.CaptureRecordFps;
    }

    /// <summary>
    /// Writes every capture property into the bound config and saves it; does nothing before
    /// BindConfig.
    /// </summary>
    public void PersistSettings()
    {
        if (_appConfig == null || _configService == null)
            return;
        _appConfig.CaptureHideOrbOnCapture = HideOrbOnCapture;
        _appConfig.CaptureHideOrbOnRecord = HideOrbOnRecord;
        _appConfig.CaptureSystemAudio = RecordSystemAudio;
        _appConfig.CaptureMicrophone = RecordMicrophone;
        _appConfig.CaptureRecordFormat = RecordFormat;
        _appConfig.CaptureVideoCodec = VideoCodec;
        _appConfig.CaptureBitrateMbps = BitrateMbps;
        _appConfig.CaptureRecordFps = RecordFps;
        _configService.Save(_appConfig);
    }

    public void BindOrb(Func<bool> getVisible, Action<bool> setVisible)
    {
        _getOrbVisible = getVisible;
        _setOrbVisible = setVisible;
    }

    /// <summary>
    /// Works as a toggle: during a recording it stops the recording instead of opening an overlay,
    /// and it does nothing while an overlay or long-capture window is already open.
    /// </summary>
    public void BeginCapture()
    {
        if (IsRecording)
        {
            _ = StopRecordingAsync();
            return;
        }
        if (_overlay != null || _longCaptureWindow != null)
            return;

        // The orb is hidden before the grab, so it does not appear in the frozen desktop image.
        MaybeHideOrb(HideOrbOnCapture);
        var region = ScreenGrab.VirtualScreenPx();
        System.Drawing.Bitmap? snap = null;
        try
        {
            // The region from VirtualScreenPx is grabbed once, and the overlay draws over that
            // still image instead of the live screen.
            snap = ScreenGrab.CaptureRegion(region);
            _overlay = new RegionOverlayWindow
            {
                InitialRecordSettings = CurrentRecordSettings,
                FrozenDesktop = snap,
                FrozenDesktopBounds = region
            };
            // With the local cleared, the finally block disposes the bitmap only when the grab or
            // overlay construction failed before the handoff.
            snap = null; // overlay owns snapshot
            // Clearing the field when the overlay closes lets the next BeginCapture open a fresh
            // one.
            _overlay.Closed += (_, _) => _overlay = null;
            // A cancelled overlay leads to no action, so the orb is restored here.
            _overlay.Cancelled += () =>
            {
                RestoreOrb();
                _log.Info("Capture cancelled");
            };
            _overlay.RecordSettingsChanged += ApplyRecordSettings;
            _overlay.ActionChosen += OnOverlayActionChosen;
            _overlay.LiveRecordingStartRequested += OnLiveRecordingStart;
            _overlay.LiveRecordingStopRequested += () => _ = StopRecordingAsync();
            _overlay.Show();
            _overlay.Activate();
            _log.Info("Capture overlay shown");
        }
        finally
        {
            snap?.Dispose();
        }
    }

    /// <summary>
    /// The overlay's settings are applied first because StartRecord reads them back through
    /// CurrentRecordSettings.
    /// </summary>
    private void OnLiveRecordingStart(ScreenRect region, CaptureRecordSettings settings)
    {
        ApplyRecordSettings(settings);
        StartRecord(region);
    }

    /// <summary>
    /// Even with no recorder it closes a live-mode overlay, restores the orb and reports the
    /// stopped state, so a stop request always returns the UI to idle.
    /// </summary>
    public async Task StopRecordingAsync()
    {
        if (_recorder == null)
        {
            _overlay?.CloseAfterLiveRecording();
            RestoreOrb();
            RecordingStateChanged?.Invoke(false, TimeSpan.Zero);
            return;
        }

        // The tick timer stops and the field is cleared before the await, so no tick, and no
        // second stop, reaches a recorder that is shutting down or already disposed.
        _recTimer.Stop();
        var recorder = _recorder;
        _recorder = null;
        var path = await recorder.StopAsync();
        recorder.Dispose();
        RecordingStateChanged?.Invoke(false, TimeSpan.Zero);
        _overlay?.OnRecordingTick(false, TimeSpan.Zero);
        RestoreOrb();
        // A null path or a missing output file adds no history entry and opens no window.
        if (path != null && File.Exists(path))
        {
            AddHistory(path, "record");
            _log.Info("Recording saved: " + path);
            // BeginInvoke opens the history window after the current dispatcher work; with no
            // running application it is shown directly.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
                dispatcher.BeginInvoke(() => ShowRecordingHistory(selectPath: path));
            else
                ShowRecordingHistory(selectPath: path);
        }
    }

    public void OpenFolder()
    {
        OpenVideosFolder();
    }

    public void OpenVideosFolder()
    {
        // The folder is recreated first so that opening it still works after it was deleted
        // outside the app.
        Directory.CreateDirectory(_videosDir);
        Process.Start(new ProcessStartInfo { FileName = _videosDir, UseShellExecute = true });
    }

    public void OpenShotsFolder()
    {
        Directory.CreateDirectory(_shotsDir);
        Process.Start(new ProcessStartInfo { FileName = _shotsDir, UseShellExecute = true });
    }

    /// <summary>History list: recordings use in-app player; screenshots use default app.</summary>
    public void OpenItem(string path)
    {
        // A missing file is ignored without any message.
        if (!File.Exists(path))
            return;
        if (IsVideoPath(path))
            ShowRecordingHistory(selectPath: path);
        else
            OpenItemExternal(path);
    }

    /// <summary>Shell open with default Windows application.</summary>
    public void OpenItemExternal(string path)
    {
        if (!File.Exists(path))
            return;
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// Resyncs with the disk before showing, so files added or deleted outside the app are
    /// reflected; an already loaded window is reused, brought forward and given the new selection.
    /// </summary>
    public void ShowRecordingHistory(System.Windows.Window? owner = null, string? selectPath = null)
    {
        SyncDiskRecordings();
        if (_historyWindow is { IsLoaded: true })
        {
            _historyWindow.ApplyHubChrome();
            _historyWindow.Activate();
            _historyWindow.SelectPath(selectPath);
            return;
        }

        _historyWindow = new RecordingHistoryWindow(this);
        // Clearing the field on close makes the next call build a new window.
        _historyWindow.Closed += (_, _) => _historyWindow = null;
        if (owner is not null)
            _historyWindow.Owner = owner;
        _historyWindow.Show();
        _historyWindow.Activate();
        _historyWindow.SelectPath(selectPath);
    }

    public void RevealInExplorer(string path)
    {
        // A missing file opens the videos folder instead, whatever kind the entry was.
        if (!File.Exists(path))
        {
            OpenVideosFolder();
            return;
        }
        // The /select switch makes Explorer highlight the file, and the quotes keep paths with
        // spaces intact.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{path}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Paths are compared as full paths, case-insensitively, so "C:\a.mp4" and "c:\A.MP4" match one
    /// entry. The return value counts removed history entries, not deleted files, and with
    /// deleteFiles each given path is deleted even if it had no history entry.
    /// </summary>
    public int DeleteHistoryItems(IEnumerable<string> paths, bool deleteFiles)
    {
        var normalized = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetFullPath(p))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (normalized.Count == 0)
            return 0;

        var removed = _history.RemoveAll(item => normalized.Contains(Path.GetFullPath(item.Path)));
        if (deleteFiles)
        {
            foreach (var path in normalized)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and the loop moves on to the remaining paths.
                    _log.Warn($"Delete recording failed: {path} ({ex.Message})");
                }
            }
        }

        // Saves and raises HistoryChanged only when the list actually changed.
        if (removed > 0)
        {
            SaveHistory();
            HistoryChanged?.Invoke();
        }

        return removed;
    }

    /// <summary>Import disk recordings missing from history, drop list entries whose files are gone.</summary>
    public void SyncDiskRecordings()
    {
        try
        {
            // The folder is recreated so enumeration does not throw when it was removed.
            Directory.CreateDirectory(_videosDir);
            var known = _history.Select(item => Path.GetFullPath(item.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var imported = 0;

            // Only extensions that IsVideoPath accepts are imported, newest creation time first.
            foreach (var file in Directory.EnumerateFiles(_videosDir)
                         .Where(IsVideoPath)
                         .OrderByDescending(File.GetCreationTimeUtc))
            {
                var full = Path.GetFullPath(file);
                if (known.Contains(full))
                    continue;

                _history.Add(new CaptureHistoryItem
                {
                    Path = full,
                    Name = Path.GetFileName(full),
                    CreatedUtc = File.GetCreationTimeUtc(full),
                    Kind = "record"
                });
                known.Add(full);
                imported++;
            }

            if (imported > 0)
            {
                // Sorted newest first, then trimmed from the end to 60 entries; for example, 55
                // entries plus 10 imports gives 65, and the 5 oldest are dropped.
                _history.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
                while (_history.Count > 60)
                    _history.RemoveAt(_history.Count - 1);
                SaveHistory();
                HistoryChanged?.Invoke();
            }

            // This pass runs even when nothing was imported and drops entries of every kind,
            // screenshots included, whose files no longer exist.
            var before = _history.Count;
            _history.RemoveAll(item => !File.Exists(item.Path));
            if (_history.Count != before)
            {
                SaveHistory();
                HistoryChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so the list may be left partly updated.
            _log.Warn("Sync recordings failed: " + ex.Message);
        }
    }

    public static bool IsVideoPath(string path)
    {
        // The extension is lowercased, so ".MP4" counts; a path without an extension returns
        // false.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".avi" or ".gif" or ".webm" or ".mkv";
    }

    /// <summary>
    /// Recording is ended by disposing the recorder without StopAsync, so an unfinished recording
    /// gets no history entry. The history window's Close is wrapped so a failure there does not
    /// stop the rest of the teardown.
    /// </summary>
    public void Dispose()
    {
        _recTimer.Stop();
        _overlay?.Close();
        try { _historyWindow?.Close(); } catch { /* ignore */ }
        _historyWindow = null;
        _longCaptureWindow?.CloseSilently();
        _longCaptureWindow = null;
        _longCaptureSession?.Dispose();
        _longCaptureSession = null;
        _recorder?.Dispose();
        // Iterating a copy is needed because each Close raises Closed, whose handler removes the
        // window from the list being looped over.
        foreach (var window in _pinnedWindows.ToArray())
            window.Close();
        _pinnedWindows.Clear();
    }

    private void OnOverlayActionChosen(CaptureOverlayResult result)
    {
        // Settings left pending in the overlay are saved before its reference is dropped.
        var pending = _overlay?.TakePendingRecordSettings();
        if (pending != null)
            ApplyRecordSettings(pending);
        // Clearing the field before the deferred work lets BeginCapture open a new overlay
        // straight away.
        _overlay = null;
        // HandleAction runs only once the dispatcher reaches idle priority and a further 80 ms
        // have passed.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Func<Task>(async () =>
            {
                await Task.Delay(80);
                HandleAction(result);
            }));
    }

    /// <summary>
    /// Save, copy and pin restore the orb at once; long capture and recording leave it hidden until
    /// their finish, cancel or stop paths restore it, and an unknown action restores it.
    /// </summary>
    private void HandleAction(CaptureOverlayResult result)
    {
        switch (result.Action)
        {
            case CaptureActionKind.Save:
                SaveShot(result);
                RestoreOrb();
                break;
            case CaptureActionKind.Copy:
                CopyShot(result);
                RestoreOrb();
                break;
            case CaptureActionKind.Pin:
                PinShot(result);
                RestoreOrb();
                break;
            case CaptureActionKind.LongCapture:
                StartLongCapture(result.Region);
                break;
            case CaptureActionKind.Record:
                StartRecord(result.Region);
                break;
            default:
                RestoreOrb();
                break;
        }
    }

    private void SaveShot(CaptureOverlayResult result)
    {
        try
        {
            // The file name carries the local time to the second.
            var path = Path.Combine(_shotsDir, $"AiOrb截图-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // PNG bytes from the overlay are written as they are; without them the region is
            // grabbed again from the live screen.
            if (result.SnapshotPng is { Length: > 0 })
                File.WriteAllBytes(path, result.SnapshotPng);
            else
            {
                using var bmp = ScreenGrab.CaptureRegion(result.Region);
                ScreenGrab.SavePng(bmp, path);
            }
            // The history entry is added only after the write succeeded; a failure is logged and
            // adds nothing.
            AddHistory(path, "shot");
            _log.Info("Screenshot saved: " + path);
        }
        catch (Exception ex)
        {
            _log.Error("Screenshot save failed: " + ex.Message);
        }
    }

    private void CopyShot(CaptureOverlayResult result)
    {
        try
        {
            // Uses the same fallback as SaveShot: overlay PNG bytes first, otherwise a fresh grab
            // of the region.
            if (result.SnapshotPng is { Length: > 0 })
                Clipboard.SetImage(ScreenGrab.BitmapSourceFromPngBytes(result.SnapshotPng));
            else
            {
                using var bmp = ScreenGrab.CaptureRegion(result.Region);
                ScreenGrab.CopyToClipboard(bmp);
            }
            _log.Info("Screenshot copied to clipboard");
        }
        catch (Exception ex)
        {
            _log.Error("Screenshot copy failed: " + ex.Message);
        }
    }

    private void PinShot(CaptureOverlayResult result)
    {
        try
        {
            // The pinned window receives the image and the region it came from.
            var pinned = new PinnedCaptureWindow();
            if (result.SnapshotPng is { Length: > 0 })
            {
                pinned.SetImage(ScreenGrab.BitmapSourceFromPngBytes(result.SnapshotPng), result.Region);
            }
            else
            {
            using var bmp = ScreenGrab.CaptureRegion(result.Region);
            pinned.SetImage(ScreenGrab.ToBitmapSource(bmp), result.Region);
    }
            // The Closed handler is attached before Show, so the window always leaves the list
            // once closed.
            pinned.Closed += (_, _) => _pinnedWindows.Remove(pinned);
            _pinnedWindows.Add(pinned);
            pinned.Show();
            _log.Info("Screenshot pinned");
        }
        catch (Exception ex)
        {
            _log.Error("Screenshot pin failed: " + ex.Message);
        }
    }

    private void StartRecord(ScreenRect region)
    {
        try
        {
            // Hides the orb or brings it back according to HideOrbOnRecord, so a live recording
            // started from the overlay follows the recording setting.
            if (HideOrbOnRecord)
                MaybeHideOrb(true);
            else
                RestoreOrb();
            var settings = CurrentRecordSettings;
            // Only a format of "gif", in any case, yields ".gif"; every other format gets ".mp4",
            // so "GIF" gives ".gif" and "webm" gives ".mp4".
            var ext = settings.Format.Equals("gif", StringComparison.OrdinalIgnoreCase) ? ".gif" : ".mp4";
            var path = Path.Combine(_videosDir, $"AiOrb录屏-{DateTime.Now:yyyyMMdd-HHmmss}{ext}");
            _recorder = new RegionRecorder(region, path, settings);
            _recorder.Start();
            // The timer starts after the recorder, so its first tick already sees a running
            // recording.
            _recTimer.Start();
            RecordingStateChanged?.Invoke(true, TimeSpan.Zero);
            _log.Info($"Recording started: {_recorder.OutputPath} ({settings.Format}/{settings.Codec}/{settings.BitrateMbps}Mbps audio=sys:{settings.SystemAudio}/mic:{settings.Microphone})");
        }
        catch (Exception ex)
        {
            _log.Error("Recording start failed: " + ex.Message);
            // An overlay that asked for a live recording is still in its live mode: close it.
            _overlay?.CloseAfterLiveRecording();
            // No stop path follows a failed start, so the orb is restored here.
            RestoreOrb();
        }
    }

    /// <summary>
    /// Only one long-capture window may exist; any earlier session is disposed and replaced. The
    /// new session only begins capturing when the window raises StartRequested.
    /// </summary>
    private void StartLongCapture(ScreenRect region)
    {
        if (_longCaptureWindow != null)
            return;

        _longCaptureSession?.Dispose();
        _longCaptureSession = new LongCaptureSession(region);
        _longCaptureSession.ProgressChanged += OnLongCaptureProgress;

        _longCaptureWindow = new LongCaptureWindow();
        _longCaptureWindow.SetRegion(region);
        _longCaptureWindow.StartRequested += () =>
        {
            _longCaptureSession?.Start();
            _log.Info($"Long capture started: {region.Width}x{region.Height}");
        };
        _longCaptureWindow.FinishRequested += async () => await FinishLongCaptureAsync();
        _longCaptureWindow.CancelRequested += CancelLongCapture;
        _longCaptureWindow.Closed += (_, _) => _longCaptureWindow = null;
        _longCaptureWindow.Show();
        // Placement comes after Show because PositionWindowNearRegion reads the window's laid-out
        // size.
        PositionWindowNearRegion(_longCaptureWindow, region);
        _longCaptureWindow.Activate();
    }

    private async Task FinishLongCaptureAsync()
    {
        if (_longCaptureSession == null || _longCaptureWindow == null)
            return;
        // Finishing before starting only shows a hint and leaves the window open.
        if (!_longCaptureSession.IsStarted)
        {
            _longCaptureWindow.UpdateStatus("先点开始，再滚动选区里的内容。");
            return;
        }
        _longCaptureWindow.SetBusyState("正在拼接长截图，请稍候...");
        try
        {
            var path = Path.Combine(_shotsDir, $"AiOrb长截图-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var saved = await _longCaptureSession.SaveAsync(path);
            // A null result means nothing could be stitched; the window returns to its started
            // state so the user can scroll further and finish again.
            if (saved == null)
            {
                _longCaptureWindow.SetStartedState(true);
                _longCaptureWindow.UpdateStatus("没有采集到可拼接的内容。");
                return;
            }
            AddHistory(saved, "longshot");
            _log.Info("Long screenshot saved: " + saved);
            // Window and session are torn down and their fields cleared only after a successful
            // save.
            _longCaptureWindow.CloseSilently();
            _longCaptureWindow = null;
            _longCaptureSession.Dispose();
            _longCaptureSession = null;
            RestoreOrb();
        }
        catch (Exception ex)
        {
            // After a failure the session and window are kept so the user can try again.
            _longCaptureWindow?.SetStartedState(true);
            _longCaptureWindow?.UpdateStatus("拼接失败，请重新开始。");
            _log.Error("Long screenshot failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Disposes the session and restores the orb; the window field is cleared by its own Closed
    /// handler.
    /// </summary>
    private void CancelLongCapture()
    {
        _longCaptureSession?.Dispose();
        _longCaptureSession = null;
        RestoreOrb();
        _log.Info("Long capture cancelled");
    }

    /// <summary>
    /// Hides the orb only when asked and when visibility callbacks are bound. It remembers only a
    /// visible orb, so a second call while already hidden keeps the earlier record.
    /// </summary>
    private void MaybeHideOrb(bool hide)
    {
        if (!hide || _getOrbVisible == null || _setOrbVisible == null)
            return;
        if (!_getOrbVisible())
            return;
        _orbWasVisible = true;
        _setOrbVisible(false);
    }

    /// <summary>
    /// Shows the orb only if MaybeHideOrb hid it, then clears the flag, so repeat calls do nothing;
    /// an orb hidden before the capture stays hidden.
    /// </summary>
    private void RestoreOrb()
    {
        if (_setOrbVisible == null)
            return;
        if (_orbWasVisible)
            _setOrbVisible(true);
        _orbWasVisible = false;
    }

    /// <summary>
    /// Inserts at index 0 to keep the list newest first, trims to 30, then saves and raises
    /// HistoryChanged on every call.
    /// </summary>
    private void AddHistory(string path, string kind)
    {
        _history.Insert(0, new CaptureHistoryItem
        {
            Path = path,
            Name = Path.GetFileName(path),
            CreatedUtc = DateTime.UtcNow,
            Kind = kind
        });
        while (_history.Count > 30)
            _history.RemoveAt(_history.Count - 1);
        SaveHistory();
        HistoryChanged?.Invoke();
    }

    /// <summary>
    /// Keeps stored entries whose files still exist, takes the first 30 in stored order and
    /// normalizes their kinds. A null result leaves the list untouched, and any read or parse error
    /// is logged.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(_historyPath))
                return;
            var loaded = JsonSerializer.Deserialize<List<CaptureHistoryItem>>(File.ReadAllText(_historyPath), JsonOptions);
            if (loaded == null)
                return;
            _history.Clear();
            foreach (var item in loaded.Where(item => File.Exists(item.Path)).Take(30))
            {
                _history.Add(new CaptureHistoryItem
                {
                    Path = item.Path,
                    Name = item.Name,
                    CreatedUtc = item.CreatedUtc,
                    Kind = NormalizeKind(item.Kind, item.Path)
                });
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Capture history load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates the AppData folder if needed; write errors are logged rather than thrown, so the
    /// file can fall behind the list in memory.
    /// </summary>
    private void SaveHistory()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            File.WriteAllText(_historyPath, JsonSerializer.Serialize(_history, JsonOptions));
        }
        catch (Exception ex)
        {
            _log.Warn("Capture history save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Relays frame count and stitched height from the session to the window.
    /// </summary>
    private void OnLongCaptureProgress(int frameCount, int totalHeight)
    {
        _longCaptureWindow?.UpdateMetrics(frameCount, totalHeight);
    }

    /// <summary>
    /// Maps stored kinds, including file-type values such as "png" or "mp4", onto shot, record or
    /// longshot; an unknown kind falls back on the path, so "x.gif" becomes record and "x.png"
    /// becomes shot.
    /// </summary>
    private static string NormalizeKind(string kind, string path) => kind.ToLowerInvariant() switch
    {
        "png" => "shot",
        "avi" or "mp4" or "gif" => "record",
        "shot" => "shot",
        "record" => "record",
        "longshot" => "longshot",
        _ => Path.GetExtension(path).ToLowerInvariant() is ".avi" or ".mp4" or ".gif" ? "record" : "shot"
    };

    private static void PositionWindowNearRegion(System.Windows.Window window, ScreenRect region)
    {
        // The size falls back from the laid-out size to Width and Height, then to 480 by 80 when
        // neither is set.
        window.UpdateLayout();
        var w = window.ActualWidth;
        var h = window.ActualHeight;
        if (w <= 0 || double.IsNaN(w))
            w = window.Width;
        if (h <= 0 || double.IsNaN(h))
            h = window.Height;
        if (w <= 0 || double.IsNaN(w)) w = 480;
        if (h <= 0 || double.IsNaN(h)) h = 80;

        // The screen is chosen from the region's centre in device pixels, and its work area and
        // the region edges are converted to DIPs so placement uses WPF units.
        var screen = WinForms.Screen.FromPoint(new System.Drawing.Point(
            region.X + region.Width / 2,
            region.Y + region.Height / 2));
        var workTopLeft = ScreenGrab.DeviceToDip(window, new System.Windows.Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
        var workBottomRight = ScreenGrab.DeviceToDip(window, new System.Windows.Point(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
        var regionTop = ScreenGrab.DeviceToDip(window, new System.Windows.Point(region.X, region.Y)).Y;
        var regionBottom = ScreenGrab.DeviceToDip(window, new System.Windows.Point(region.X, region.Y + region.Height)).Y;

        // Centred horizontally over the region and clamped to stay 8 DIPs inside the work area.
        var dipLeft = Math.Clamp(
            ScreenGrab.DeviceToDip(window, new System.Windows.Point(region.X + region.Width / 2d, region.Y)).X - w / 2d,
            workTopLeft.X + 8,
            workBottomRight.X - w - 8);

        // Placed 12 DIPs below the region; if that would pass within 8 DIPs of the work-area
        // bottom, it moves above the region but no higher than 8 below the top. For example, with
        // region bottom 1000, height 80 and work bottom 1040, 1012 + 80 exceeds 1032, so the top
        // becomes regionTop - 92.
        var dipTop = regionBottom + 12;
        if (dipTop + h > workBottomRight.Y - 8)
            dipTop = Math.Max(workTopLeft.Y + 8, regionTop - h - 12);

        window.Left = dipLeft;
        window.Top = dipTop;
    }

    /// <summary>
    /// Shared options for both reading and writing the history file; indented output keeps the JSON
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
