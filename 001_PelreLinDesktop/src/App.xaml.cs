/*
 * Runs the tray application's life cycle: a named mutex keeps one process per session, a second
 * launch forwards its command over a named pipe, and the first builds the config, orb, poller,
 * fence, capture and tray services and wires their events. The hub window, its services and the
 * pinned temperature window are created on demand and fed snapshots from the shared pollers.
 * Handlers here change the shared AppConfig and save it at once. Orb visibility drives desktop
 * organizing and an optional flag wallpaper download. ExitApp and OnExit restore icons and
 * wallpaper and release resources, OnExit doing so only in the mutex owner.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using PelreLin.Desktop.Capture;
using PelreLin.Desktop.Fences;
using PelreLin.Desktop.Hub;
using PelreLin.Desktop.Orb;
using PelreLin.Desktop.Services;
using Forms = System.Windows.Forms;
using Wpf = System.Windows.Controls;

namespace PelreLin.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each user session can
    /// run its own instance.
    /// </summary>
    public const string SingleInstanceMutexName = @"Local\PelreLin.Desktop.SingleInstance";
    /// <summary>
    /// Shared by SignalActivateExisting (client, in a second launch) and StartActivateListener
    /// (server, in the running instance); both sides must use the same name.
    /// </summary>
    public const string ActivatePipeName = "PelreLin.Desktop.Activate";

    /// <summary>
    /// Created owned in OnStartup and released in OnExit only when _ownsSingleInstance is true,
    /// since a launch that opened an existing mutex never owns it.
    /// </summary>
    private System.Threading.Mutex? _mutex;
    /// <summary>
    /// Stops the activate-pipe listener loop; cancelled in ExitApp and again in OnExit.
    /// </summary>
    private CancellationTokenSource? _activateCts;
    private LoggingService? _log;
    private ConfigService? _config;
    private AppConfig? _appConfig;
    private OrbWindow? _orb;
    private HubWindow? _hub;
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Backing bitmap for a PNG-derived tray icon, kept as a field and disposed in OnExit or when a
    /// new one is drawn.
    /// </summary>
    private System.Drawing.Bitmap? _trayBitmap;
    private TrayMenuWindow? _trayMenu;
    private SystemStatsPoller? _statsPoller;
    private AudioOutputFeedbackService? _audioOutputFeedback;
    private HardwareTempPoller? _tempPoller;
    private PinnedTempWindow? _pinnedTemps;
    /// <summary>
    /// True while the hub asks for temperature monitoring; SyncTempPoller combines it with
    /// AppConfig.TempsPinned to decide whether the poller runs.
    /// </summary>
    private bool _tempsNeededByHub;
    private FenceService? _fences;
    private DoubleSpaceFenceHotkey? _fenceHotkey;
    private DesktopOrganizeBarWindow? _desktopOrganizeBar;
    private CaptureService? _capture;
    private StoreService? _store;
    private RelayService? _relay;
    private MailService? _mail;
    private CodexPoolService? _codex;
    private UpdateCheckService? _updates;
    private CrashLogService? _crashes;
    private AccountService? _account;
    /// <summary>
    /// Cancels the in-flight flag wallpaper download when a newer one starts or the app exits.
    /// </summary>
    private CancellationTokenSource? _orbWallpaperCts;
    /// <summary>
    /// Flag code and UTC time of the last successful wallpaper apply; ApplyFlagWallpaperForOrb
    /// skips the same flag within ten minutes of that time.
    /// </summary>
    private string? _lastOrbWallpaperFlag;
    private DateTime _lastOrbWallpaperUtc;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Sets the WinForms DPI mode used by the NotifyIcon and its menu; any failure is ignored
        // and startup continues.
        try { Forms.Application.SetHighDpiMode(Forms.HighDpiMode.PerMonitorV2); } catch { /* best effort */ }

        // Shell-menu switches are handled before the single-instance check, so they work while
        // another instance runs, and the process exits without showing any UI.
        if (TryHandleShellMenuInstallArgs(e.Args))
        {
            Shutdown();
            return;
        }

        var command = ParseActivateCommand(e.Args);
        // With initiallyOwned true, createdNew tells whether this process created and owns the
        // mutex; if it already existed, this process does not own it.
        _mutex = new System.Threading.Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        _ownsSingleInstance = createdNew;
        if (!createdNew)
        {
            try
            {
                // Sends the parsed command to the running instance; a connect timeout or pipe
                // error is swallowed and this launch simply exits.
                SignalActivateExisting(command);
            }
            catch { /* best effort */ }
            // Shutdown still raises OnExit, which sees _ownsSingleInstance false and skips cleanup
            // of shared desktop state.
            Shutdown();
            return;
        }

        base.OnStartup(e);
        // A class handler fires for every ToolTip opened in the app, so glass tooltip styling
        // needs no per-control wiring.
        EventManager.RegisterClassHandler(
            typeof(Wpf.ToolTip),
            Wpf.ToolTip.OpenedEvent,
            new RoutedEventHandler(OnGlassToolTipOpened));
        _log = new LoggingService();
        _config = new ConfigService(_log);
        _appConfig = _config.Load();
        // The Hub* brushes follow the saved theme before any window uses them.
        HubWindow.ApplyPalette(_appConfig);
        // If autostart is registered but the saved setting says off, the setting is switched on
        // and saved, so Apply below keeps the registration instead of removing it.
        if (!_appConfig.StartWithWindows && AutostartService.IsEnabled())
        {
            _appConfig.StartWithWindows = true;
            _config.Save(_appConfig);
        }
        _crashes = new CrashLogService(_log);
        _account = new AccountService(_log);
        _updates = new UpdateCheckService(_log, null);
        _updates.AttachAccount(_account);

        _log.Info($"PelreLin.Desktop starting v{UpdateCheckService.GetCurrentVersion()}");

        // Logs the crash, shows the message and crash-log path, and marks the exception handled so
        // the UI thread keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            var path = _crashes.Write(args.Exception, "DispatcherUnhandledException");
            System.Windows.MessageBox.Show($"{args.Exception.Message}\n\n已写入崩溃日志：\n{path}", "PelreLin", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Exceptions reaching this handler cannot be marked handled; they are only written to the
        // crash log.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                _crashes.Write(ex, "AppDomain.UnhandledException");
        };

        // ProcessPath can be null; the expected exe name under the base directory is then used for
        // the autostart entry.
        var exePath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "PelreLin.Desktop.exe");
        AutostartService.Apply(_appConfig.StartWithWindows, exePath);

        // 同步资源管理器右键菜单的启用状态
        DesktopShellOrganizeMenu.SyncEnableKey(_appConfig.DesktopShellOrganizeMenu);

        _orb = new OrbWindow(_log, _config, _appConfig);
        _orb.HotkeyToggleRequested += ToggleOrbVisibility;
        _orb.OpenHubRequested += () => OpenHub();
        _orb.CaptureHotkeyRequested += OnCaptureHotkey;
        _orb.StopRecordingRequested += () => _ = StopCaptureRecordingAsync();
        _orb.AppearanceChanged += OnOrbAppearanceChanged;
        // Queued at ApplicationIdle so the check begins after startup work on the dispatcher
        // drains; the method then waits a further 2.5 seconds itself.
        _ = Dispatcher.InvokeAsync(RunStartupUpdateCheckAsync, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        var core = new PelrelinCoreService();
        _statsPoller = new SystemStatsPoller(core, _log);
        _statsPoller.Updated += OnStatsUpdated;
        // Starts at once because the orb shows live stats whether or not the hub is open.
        _statsPoller.Start();

        _audioOutputFeedback = new AudioOutputFeedbackService(Dispatcher, _log);
        _audioOutputFeedback.StateChanged += OnAudioOutputStateChanged;
        _audioOutputFeedback.Start();

        // Created but not started here; SyncTempPoller starts it when the hub needs temps or the
        // window is pinned.
        _tempPoller = new HardwareTempPoller(_log);
        _tempPoller.Updated += OnTempsUpdated;
        if (_appConfig.TempsPinned)
            Dispatcher.BeginInvoke(new Action(() => SetTempsPinned(true)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        _store = new StoreService(_log);
        // Migrations run before the fence service is built, so IsInstalled below sees the migrated
        // state.
        _store.TryMigrateDesktopFencesFromLayout();
        _store.TryMigrateScreenCaptureBuiltin();
        _fences = new FenceService(_log);
        // These delegates read _appConfig at call time, so later theme or option changes reach the
        // fences without rebinding.
        _fences.IsMusicReactiveEnabled = () => _appConfig?.MusicReactiveBars == true;
        _fences.GetAppConfig = () => _appConfig;
        _fences.IsLightTheme = () =>
            string.Equals(_appConfig?.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        _fences.ResolveHubSkin = () => HubSkinTheme.FromConfig(_appConfig);
        _fences.FencesPresented += OnFencesPresented;

        // 仅在已安装「桌面栅栏」模组时恢复栅栏
        if (_store.IsInstalled("desktop-fences"))
            _fences.RestoreIfAny();
        // A non-finite saved opacity (NaN or infinity) falls back to 0.85.
        _fences.SetFenceOpacity(double.IsFinite(_appConfig.FenceOpacity) ? _appConfig.FenceOpacity : 0.85);
        StartFenceHotkey();

        _capture = new CaptureService(_log);
        _capture.BindConfig(_appConfig, _config);
        // The capture service gets an orb visibility getter and setter; showing goes through
        // ShowOrb and saves BallVisible, while hiding calls Hide directly and leaves the saved
        // flag unchanged, so the orb can come back after recording.
        _capture.BindOrb(() => _orb is { IsVisible: true }, visible =>
        {
            if (_orb == null || _appConfig == null) return;
            if (visible) ShowOrb(syncWallpaper: false);
            else _orb.Hide();
        });
        _capture.RecordingStateChanged += OnRecordingStateChanged;

        InitTray();
        // Started after the services it drives exist, since a command can open the hub or the
        // organize bar.
        StartActivateListener();
        // At startup the orb follows the saved flag without saving it again; desktop organizing
        // follows the same flag, and the wallpaper sync runs only when the orb is shown.
        if (_appConfig.BallVisible)
        {
            _orb.ShowOrb();
            ApplyDesktopOrganizeForOrb(true);
            ApplyFlagWallpaperForOrb();
        }
        else
        {
            _orb.HideOrb();
            ApplyDesktopOrganizeForOrb(false);
        }

        if (string.Equals(command, "desktop-organize", StringComparison.OrdinalIgnoreCase))
        {
            // For a first launch with the desktop-organize command, the bar opens at idle after
            // the orb and tray are set up.
            Dispatcher.BeginInvoke(new Action(ShowDesktopOrganizeBar), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Runs only the first register or unregister switch found and returns true; shell errors are
    /// ignored, and true still tells OnStartup to exit.
    /// </summary>
    private static bool TryHandleShellMenuInstallArgs(IEnumerable<string>? args)
    {
        if (args == null)
            return false;
        foreach (var raw in args)
        {
            if (string.Equals(raw, "--register-shell-menu", StringComparison.OrdinalIgnoreCase))
            {
                try { DesktopShellOrganizeMenu.RegisterShellExtension(); } catch { /* best effort */ }
                return true;
            }
            if (string.Equals(raw, "--unregister-shell-menu", StringComparison.OrdinalIgnoreCase))
            {
                try { DesktopShellOrganizeMenu.Unregister(); } catch { /* best effort */ }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Either switch form gives "desktop-organize"; null, empty or any other arguments give
    /// "activate". The result is sent over the pipe or handled locally at startup.
    /// </summary>
    private static string ParseActivateCommand(IEnumerable<string>? args)
    {
        if (args == null) return "activate";
        foreach (var raw in args)
        {
            if (string.Equals(raw, "--desktop-organize", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "desktop-organize", StringComparison.OrdinalIgnoreCase))
            {
                return "desktop-organize";
            }
        }
        return "activate";
    }

    /// <summary>
    /// Creates each hub service once, lazily; _store already exists from startup and is kept. Does
    /// nothing before logging is set up.
    /// </summary>
    private void EnsureHubServices()
    {
        if (_log == null)
            return;
        _store ??= new StoreService(_log);
        _relay ??= new RelayService(_log);
        _mail ??= new MailService(_log);
        _codex ??= new CodexPoolService(_log);
    }

    private void OnStatsUpdated(SystemStatsSnapshot stats)
    {
        // 悬浮球需要持续的活体数据，不受 Hub 打开状态影响
        _orb?.ApplyStats(stats);
        // The hub receives stats only while visible; OpenHub seeds a new hub with the latest
        // snapshot instead.
        if (_hub is { IsVisible: true })
            _hub.ApplyStats(stats);
    }

    private void OnTempsUpdated(HardwareTempSnapshot temps)
    {
        if (_hub is { IsVisible: true })
            _hub.ApplyTemps(temps);
        _pinnedTemps?.ApplyTemps(temps);
    }

    private void StartActivateListener()
    {
        _activateCts = new CancellationTokenSource();
        var token = _activateCts.Token;
        // Runs on the thread pool; each pass creates a one-instance server, serves one connection
        // and disposes it, so the next launch connects to a fresh server.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new System.IO.Pipes.NamedPipeServerStream(
                        ActivatePipeName,
                        System.IO.Pipes.PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    var buffer = new byte[128];
                    // A single read of up to 128 bytes is taken as the whole command; longer text
                    // is cut at 128 bytes.
                    var read = await server.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                    // An empty read, when the client closed without writing, counts as activate.
                    var cmd = read > 0
                        ? Encoding.UTF8.GetString(buffer, 0, read).Trim()
                        : "activate";
                    // A single byte of value 1 is also accepted as activate.
                    if (read == 1 && buffer[0] == 1)
                        cmd = "activate";
                    // Handling is marshalled to the UI thread and blocks this loop until it
                    // finishes, so commands are served one at a time.
                    Dispatcher.Invoke(() => HandleActivateCommand(cmd), System.Windows.Threading.DispatcherPriority.Normal);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other pipe errors are logged and retried after 500 ms; cancellation during
                    // the delay ends the loop.
                    _log?.Warn($"Activate listener: {ex.Message}");
                    try { await Task.Delay(500, token); } catch { break; }
                }
            }
        }, token);
    }

    /// <summary>
    /// Any command other than desktop-organize opens the hub on its overview tab.
    /// </summary>
    private void HandleActivateCommand(string cmd)
    {
        if (string.Equals(cmd, "desktop-organize", StringComparison.OrdinalIgnoreCase))
        {
            ShowDesktopOrganizeBar();
            return;
        }
        OpenHub("overview");
    }

    private void ShowDesktopOrganizeBar()
    {
        if (_fences == null) return;
        // A visible bar is only moved to the cursor; a hidden one is closed and replaced with a
        // fresh window.
        if (_desktopOrganizeBar is { IsVisible: true })
        {
            _desktopOrganizeBar.ShowNearCursor();
            return;
        }
        // Closing the old bar raises its Closed handler while it is still current, which clears
        // the field before the new window is assigned.
        try { _desktopOrganizeBar?.Close(); } catch { /* best effort */ }
        // The bar gets callbacks instead of window references: open hub tabs, read and set orb
        // visibility, raise the orb, and forward organize and appearance changes back here.
        _desktopOrganizeBar = new DesktopOrganizeBarWindow(
            _fences,
            _store,
            _config,
            _appConfig,
            () => OpenHub("desktop"),
            () => OpenHub("overview"),
            () => _orb is { IsVisible: true } && _appConfig is { BallVisible: true },
            () => ShowOrb(syncWallpaper: true),
            HideOrb,
            OnDesktopOrganizeWithOrbChanged,
            OnOrganizeAppearanceChanged,
            () => _orb?.RaiseAbovePeers());
        _desktopOrganizeBar.Closed += OnDesktopOrganizeBarClosed;
        _desktopOrganizeBar.ShowNearCursor();
    }

    /// <summary>
    /// Pushes organize-bar appearance changes, shell opacity and music-beat visuals, to the hub,
    /// pinned temps, orb, fences and the bar itself.
    /// </summary>
    private void OnOrganizeAppearanceChanged()
    {
        _hub?.ApplyShellOpacityFromConfig();
        _hub?.ApplyMusicBeatVisual();
        _pinnedTemps?.ApplyShellOpacityFromConfig();
        _orb?.ApplyConfigAppearance();
        _fences?.SyncMusicBeatOnAll();
        _desktopOrganizeBar?.ApplyMusicBeatVisualFromConfig();
    }

    private void OnDesktopOrganizeBarClosed(object? sender, EventArgs e)
    {
        // Only the current bar clears the field; a replaced bar closing later leaves the new
        // reference alone.
        if (ReferenceEquals(sender, _desktopOrganizeBar))
            _desktopOrganizeBar = null;
    }

    /// <summary>
    /// Runs in the second launch; Connect throws if the running instance does not accept within 800
    /// ms. A blank command is sent as activate, and the text goes as UTF-8 with no terminator.
    /// </summary>
    private static void SignalActivateExisting(string command = "activate")
    {
        using var client = new System.IO.Pipes.NamedPipeClientStream(
            ".",
            ActivatePipeName,
            System.IO.Pipes.PipeDirection.Out);
        client.Connect(timeout: 800);
        var text = string.IsNullOrWhiteSpace(command) ? "activate" : command.Trim();
        var payload = Encoding.UTF8.GetBytes(text);
        client.Write(payload, 0, payload.Length);
    }

    private void ToggleOrbVisibility()
    {
        if (_orb == null || _appConfig == null || _config == null || _log == null)
            return;

        // The orb counts as shown only when the window is visible and the saved flag agrees; any
        // other combination, such as a window hidden for recording, leads to showing it.
        if (_orb.IsVisible && _appConfig.BallVisible)
        {
            HideOrb();
            return;
        }

        ShowOrb(syncWallpaper: true);
    }

    private void InitTray()
    {
        // The tray menu reads the config through a delegate, so it sees the current _appConfig
        // when it opens.
        _trayMenu = new TrayMenuWindow
        {
            ResolveConfig = () => _appConfig
        };
        _trayMenu.OpenHubRequested += OnTrayOpenHub;
        _trayMenu.QuitRequested += OnTrayQuit;

        var contextMenu = new Forms.ContextMenuStrip();
        // The WinForms strip is never shown: its opening is cancelled and the WPF menu window
        // opens near the cursor instead, queued through the dispatcher.
        contextMenu.Opening += (_, e) =>
        {
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(() => _trayMenu?.ShowNearCursor()));
        };

        _tray = new Forms.NotifyIcon
        {
            Visible = true,
            Text = "PelreLin — 右键打开菜单",
            Icon = LoadTrayIcon(),
            ContextMenuStrip = contextMenu
        };
        // Left click opens the hub; right click reaches the context-menu path above.
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                Dispatcher.Invoke(() => OpenHub());
        };
    }

    private void OnTrayOpenHub()
    {
        OpenHub();
    }

    private void OnTrayQuit()
    {
        ExitApp();
    }

    /// <summary>
    /// The icon size is the larger small-icon dimension clamped to 16–256; a 24×24 small-icon size
    /// gives 24. Tries the .ico, then app-icon.png, then tray-icon.png, and falls back to the
    /// system application icon when none exists or loading throws.
    /// </summary>
    private Icon LoadTrayIcon()
    {
        try
        {
            var px = Math.Max(Forms.SystemInformation.SmallIconSize.Width, Forms.SystemInformation.SmallIconSize.Height);
            px = Math.Clamp(px, 16, 256);

            var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico");
            if (File.Exists(icoPath))
            {
                using var source = new Icon(icoPath, px, px);
                // Cloned because the loaded icon is disposed at the end of the using scope.
                return (Icon)source.Clone();
            }

            var pngPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.png");
            if (!File.Exists(pngPath))
                pngPath = Path.Combine(AppContext.BaseDirectory, "Assets", "tray-icon.png");
            if (File.Exists(pngPath))
                return CreateTrayIconFromPng(pngPath, px);
        }
        catch { /* fallback */ }

        return SystemIcons.Application;
    }

    /// <summary>
    /// Scales the PNG into a px×px transparent ARGB bitmap, encodes it as a one-image ICO in memory
    /// and loads that, returning a clone so the stream and loader can be disposed. The previous
    /// tray bitmap is disposed first.
    /// </summary>
    private Icon CreateTrayIconFromPng(string pngPath, int px)
    {
        using var source = new System.Drawing.Bitmap(pngPath);
        _trayBitmap?.Dispose();
        _trayBitmap = new System.Drawing.Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(_trayBitmap))
        {
            g.Clear(System.Drawing.Color.Transparent);
            // SourceCopy writes the scaled pixels with their own alpha instead of blending them
            // over the cleared background.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(source, new System.Drawing.Rectangle(0, 0, px, px));
        }

        using var ms = new MemoryStream();
        WriteSingleIcon(ms, _trayBitmap);
        ms.Position = 0;
        using var ico = new Icon(ms);
        return (Icon)ico.Clone();
    }

    /// <summary>
    /// Writes a single-image 32-bit ICO: 6-byte header, 16-byte directory entry, 40-byte
    /// BITMAPINFOHEADER, bottom-up BGRA pixels, then an AND mask. For 32×32, pixels take 32·4·32 =
    /// 4096 bytes, the mask stride is (32+31)/32·4 = 4 so the mask is 128 bytes, and the image is
    /// 40+4096+128 = 4264 bytes.
    /// </summary>
    private static void WriteSingleIcon(Stream stream, System.Drawing.Bitmap bmp)
    {
        var width = bmp.Width;
        var height = bmp.Height;
        var pixelCount = width * 4 * height;
        // Mask rows hold one bit per pixel padded to 32 bits; a 20-pixel width still gives
        // (20+31)/32·4 = 4 bytes.
        var maskStride = (width + 31) / 32 * 4;
        var maskCount = maskStride * height;
        var dibSize = 40 + pixelCount + maskCount;

        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // Header: reserved 0, type 1 for icon, one image.
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)1);

        // Width and height bytes use 0 to mean 256, since a byte cannot hold 256.
        writer.Write((byte)(width >= 256 ? 0 : width));
        writer.Write((byte)(height >= 256 ? 0 : height));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(dibSize);
        // Image data starts after the 6-byte header and one 16-byte entry, at offset 22.
        writer.Write(6 + 16);

        writer.Write(40);
        writer.Write(width);
        // The DIB height is doubled because it covers the colour image and the AND mask stacked
        // together.
        writer.Write(height * 2);
        writer.Write((short)1);
        writer.Write((short)32);
        // No compression; the size field counts pixels plus mask, and the resolution and palette
        // fields stay zero.
        writer.Write(0);
        writer.Write(pixelCount + maskCount);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        // Rows go bottom-up as the DIB layout expects, each pixel as B, G, R, A.
        for (var y = height - 1; y >= 0; y--)
        {
            for (var x = 0; x < width; x++)
            {
                var c = bmp.GetPixel(x, y);
                writer.Write(c.B);
                writer.Write(c.G);
                writer.Write(c.R);
                writer.Write(c.A);
            }
        }

        // An all-zero mask leaves transparency entirely to the alpha channel.
        for (var i = 0; i < maskCount; i++)
            writer.Write((byte)0);
        writer.Flush();
    }

    /// <summary>
    /// Does nothing until logging and config are loaded. Builds the hub once and wires its events,
    /// reusing it later; each call switches the stats poller to active mode, shows the hub on the
    /// given tab and brings back a hidden orb, which also saves BallVisible.
    /// </summary>
    public void OpenHub(string? tab = null)
    {
        if (_log == null || _config == null || _appConfig == null)
            return;

        EnsureHubServices();
        if (_hub == null)
        {
            _hub = new HubWindow(_log, _config, _appConfig, _fences, _capture, _store, _relay, _mail, _codex, _updates, _crashes, _account);
            _hub.ExitRequested += ExitApp;
            _hub.ShowOrbRequested += () => ShowOrb(syncWallpaper: true);
            _hub.HideOrbRequested += HideOrb;
            _hub.ConfigChanged += OnHubConfigChanged;
            _hub.ReleaseMemoryRequested += () => _orb?.TriggerReleaseMemory();
            _hub.TempsMonitoringNeeded += OnTempsMonitoringNeeded;
            _hub.TempsPinChanged += SetTempsPinned;
            _hub.HubShellOpacityChanged += OnHubShellOpacityChanged;
            _hub.HubSessionChanged += OnHubSessionChanged;
            _hub.DesktopOrganizeWithOrbChanged += OnDesktopOrganizeWithOrbChanged;
            // A new hub is seeded with the poller's last snapshot, since OnStatsUpdated feeds only
            // visible hubs.
            if (_statsPoller?.Latest is { } stats)
                _hub.ApplyStats(stats);
        }

        _statsPoller?.SetActiveMode(true);
        _hub.ActivateOrShow(tab);
        if (_orb is { IsVisible: false })
            ShowOrb(syncWallpaper: true);
        _log.Info($"Hub opened tab={tab ?? _appConfig.HubTab}");
    }

    private async Task RunStartupUpdateCheckAsync()
    {
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the hub, dialogs
        // and Shutdown need.
        await Task.Delay(TimeSpan.FromSeconds(2.5)).ConfigureAwait(true);
        if (_updates == null)
            return;
        try
        {
            var result = await _updates.CheckAsync().ConfigureAwait(true);
            _log?.Info($"Startup update check: {result.Message}");
            if (result.UpdateAvailable && !string.IsNullOrWhiteSpace(result.DownloadUrl))
            {
                // The hub is opened first so the confirmation has an owner window; the orb becomes
                // the owner when the hub is null.
                OpenHub();
                var notes = string.IsNullOrWhiteSpace(result.Notes) ? "" : $"\n\n{result.Notes}";
                // After the modal confirmation returns, declining or a cleared update service ends
                // the flow.
                if (!GlassChrome.Confirm(
                        "发现新版本",
                        $"{result.Message}{notes}\n\n是否立即下载并安装？",
                        (System.Windows.Window?)_hub ?? _orb,
                        false)
                    || _updates == null)
                    return;
                // If a download is already running, only the download UI is shown and no second
                // download begins.
                if (_updates.IsDownloading)
                {
                    _log?.Info("Startup update: download already in progress");
                    _hub?.BeginUpdateDownloadUi("正在下载更新，请稍候…");
                    return;
                }
                _hub?.BeginUpdateDownloadUi("正在下载更新…");
                // Created on the UI thread, this Progress posts its callbacks there, so the hub
                // can be updated directly; p is logged as a whole percent.
                var progress = new Progress<double>(p =>
                {
                    _log?.Info($"Startup update download: {p:0}%");
                    _hub?.ReportUpdateDownload(p);
                });
                var (ok, message) = await _updates.DownloadAndLaunchAsync(result, progress).ConfigureAwait(true);
                _log?.Info(message);
                _hub?.EndUpdateDownloadUi(message);
                // A true result means the installer was launched, so this process shuts down.
                if (ok)
                    Shutdown();
            }
        }
        catch (Exception ex)
        {
            _log?.Warn($"Startup update check: {ex.Message}");
        }
    }

    /// <summary>
    /// Ending a hub session drops the hub's temperature request and resyncs the poller; starting
    /// one only sets active stats mode.
    /// </summary>
    private void OnHubSessionChanged(bool active)
    {
        _statsPoller?.SetActiveMode(active);
        if (!active)
        {
            _tempsNeededByHub = false;
            SyncTempPoller();
        }
    }

    private void OnTempsMonitoringNeeded(bool needed)
    {
        _tempsNeededByHub = needed;
        SyncTempPoller();
    }

    /// <summary>
    /// Runs the temperature poller while the hub needs temps or the window is pinned, pushing the
    /// latest reading at once so views need not wait for the next poll. Otherwise Pause gets true
    /// only when the hub is hidden and nothing is pinned; a visible hub that no longer needs temps
    /// gets false.
    /// </summary>
    private void SyncTempPoller()
    {
        if (_tempPoller == null)
            return;
        var active = _tempsNeededByHub || _appConfig is { TempsPinned: true };
        if (active)
        {
            _tempPoller.Start();
            var latest = _tempPoller.Latest;
            if (latest != null)
            {
                if (_hub is { IsVisible: true })
                    _hub.ApplyTemps(latest);
                _pinnedTemps?.ApplyTemps(latest);
            }
            return;
        }

        var pause = _hub is not { IsVisible: true } && _appConfig is not { TempsPinned: true };
        _tempPoller.Pause(pause);
    }

    /// <summary>
    /// Saves the pin state first and mirrors it in the hub. Pinning creates the window once;
    /// unpinning detaches the Closed handler before closing, so OnPinnedTempsClosed is not raised
    /// for a close started here.
    /// </summary>
    private void SetTempsPinned(bool pinned)
    {
        if (_config == null || _appConfig == null)
            return;
        _appConfig.TempsPinned = pinned;
        _config.Save(_appConfig);
        _hub?.SyncTempsPinUi(pinned);

        if (pinned)
        {
            if (_pinnedTemps == null)
            {
                _pinnedTemps = new PinnedTempWindow(_config, _appConfig);
                _pinnedTemps.UnpinRequested += () => SetTempsPinned(false);
                _pinnedTemps.Closed += OnPinnedTempsClosed;
                _pinnedTemps.Show();
                _pinnedTemps.ApplyShellOpacityFromConfig();
            }

            // The poller is synced before reading Latest, so pinning starts polling; Latest may
            // still be null until the first reading.
            SyncTempPoller();
            if (_tempPoller?.Latest is { } latest)
                _pinnedTemps.ApplyTemps(latest);
            _pinnedTemps.SyncMusicBeat();
            return;
        }

        if (_pinnedTemps != null)
        {
            var window = _pinnedTemps;
            _pinnedTemps = null;
            window.Closed -= OnPinnedTempsClosed;
            try { window.Close(); } catch { /* */ }
            SyncTempPoller();
            return;
        }

        SyncTempPoller();
    }

    /// <summary>
    /// Handles the pinned window being closed directly by treating it as an unpin: TempsPinned is
    /// saved false and the hub updated. A null field means this method has nothing left to do.
    /// </summary>
    private void OnPinnedTempsClosed(object? sender, EventArgs e)
    {
        if (_pinnedTemps == null)
            return;
        _pinnedTemps = null;
        if (_appConfig is { TempsPinned: true } && _config != null)
        {
            _appConfig.TempsPinned = false;
            _config.Save(_appConfig);
            _hub?.SyncTempsPinUi(false);
        }
        SyncTempPoller();
    }

    private void OnHubShellOpacityChanged()
    {
        _pinnedTemps?.ApplyShellOpacityFromConfig();
    }

    /// <summary>
    /// Fans a config change out to the orb, pinned temps, fences, organize bar, hub, capture
    /// history and tray menu so theme and music-beat state match everywhere.
    /// </summary>
    private void OnHubConfigChanged()
    {
        _orb?.ApplyConfigAppearance();
        _orb?.SyncMusicBeat();
        _pinnedTemps?.ApplyTheme();
        _pinnedTemps?.SyncMusicBeat();
        _fences?.ApplyThemeOnAll();
        _fences?.SyncMusicBeatOnAll();
        _desktopOrganizeBar?.ApplyTheme(string.Equals(_appConfig?.HubTheme, "light", StringComparison.OrdinalIgnoreCase));
        _desktopOrganizeBar?.ApplyMusicBeatVisualFromConfig();
        _hub?.ApplyMusicBeatVisual();
        _capture?.ApplyHistoryTheme();
        _trayMenu?.ApplyChrome(_appConfig);
    }

    /// <summary>A skin or flag picked on the orb: the hub picker's path, then the flag's wallpaper.</summary>
    private void OnOrbAppearanceChanged()
    {
        if (_hub != null)
            _hub.ApplyTheme();
        else if (_appConfig != null)
            HubWindow.ApplyPalette(_appConfig);
        OnHubConfigChanged();
        ApplyFlagWallpaperForOrb();
    }

    private void OnAudioOutputStateChanged(AudioOutputState state)
    {
        // The orb announces a device only when the output just changed and is Bluetooth; other
        // updates refresh its state quietly.
        var announce = state.Changed && state.IsBluetooth;
        _orb?.SetBluetoothOutput(state.IsBluetooth, state.DeviceName, announce);
    }

    /// <summary>
    /// Shows the orb, saves BallVisible true and applies desktop organizing; the flag wallpaper is
    /// skipped when syncWallpaper is false, as for the capture and recording callers.
    /// </summary>
    private void ShowOrb(bool syncWallpaper = true)
    {
        if (_orb == null || _appConfig == null || _config == null || _log == null)
            return;
        _orb.ShowOrb();
        _appConfig.BallVisible = true;
        _config.Save(_appConfig);
        ApplyDesktopOrganizeForOrb(true);
        if (syncWallpaper)
            ApplyFlagWallpaperForOrb();
        _log.Info("Orb shown via tray");
    }

    /// <summary>
    /// Mirror of ShowOrb: hides the orb, saves BallVisible false and returns fences and icons
    /// through ApplyDesktopOrganizeForOrb.
    /// </summary>
    private void HideOrb()
    {
        if (_orb == null || _appConfig == null || _config == null || _log == null)
            return;
        _orb.HideOrb();
        _appConfig.BallVisible = false;
        _config.Save(_appConfig);
        ApplyDesktopOrganizeForOrb(false);
        _log.Info("Orb hidden via tray");
    }

    private void OnDesktopOrganizeWithOrbChanged()
    {
        if (_appConfig == null)
            return;

        // When the option is turned off, native icons are shown again if hidden; if that throws,
        // the exit-time restore is used instead. Fences are left as they are.
        if (!_appConfig.DesktopOrganizeWithOrb)
        {
            try
            {
                if (DesktopNativeIcons.IsHidden())
                    DesktopNativeIcons.SetHidden(false);
            }
            catch
            {
                DesktopNativeIcons.EnsureVisibleOnExit();
            }
            return;
        }

        // With the option on, organizing follows whether the orb is actually showing now.
        var orbActive = _orb is { IsVisible: true } && _appConfig is { BallVisible: true };
        ApplyDesktopOrganizeForOrb(orbActive);
        if (orbActive)
            ApplyFlagWallpaperForOrb();
    }

    /// <summary>
    /// Starts a download only when organizing with the orb and wallpaper sync are on, the ball
    /// theme is flag and the flag has a scene. The same flag applied successfully under 10 minutes
    /// ago is skipped: reselecting it after 5 minutes does nothing, after 11 minutes downloads
    /// again.
    /// </summary>
    private void ApplyFlagWallpaperForOrb()
    {
        if (_appConfig == null || _log == null)
            return;
        if (!_appConfig.DesktopOrganizeWithOrb || !_appConfig.FlagSyncWallpaper)
            return;
        if (!string.Equals(_appConfig.BallTheme, "flag", StringComparison.OrdinalIgnoreCase))
            return;

        var code = _appConfig.BallFlag;
        if (!FlagWallpaperService.HasScene(code))
            return;
        if (string.Equals(_lastOrbWallpaperFlag, code, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _lastOrbWallpaperUtc < TimeSpan.FromMinutes(10))
            return;

        // An earlier run is cancelled and its source disposed before a new source is made, so only
        // the latest selection finishes.
        _orbWallpaperCts?.Cancel();
        _orbWallpaperCts?.Dispose();
        _orbWallpaperCts = new CancellationTokenSource();
        _ = ApplyFlagWallpaperForOrbAsync(code, _orbWallpaperCts.Token);
    }

    private async Task ApplyFlagWallpaperForOrbAsync(string flagCode, CancellationToken ct)
    {
        try
        {
            GlassChrome.ToastBusy("正在下载壁纸…");
            var progress = new Progress<FlagWallpaperService.ProgressInfo>(p =>
            {
                // Progress from a cancelled run is dropped so it cannot overwrite a newer run's
                // toast.
                if (ct.IsCancellationRequested)
                    return;
                // The percent suffix shows only for 0–99; a negative or complete value shows the
                // message alone.
                var suffix = p.Percent is >= 0 and < 100
                    ? $" · {p.Percent:0}%"
                    : "";
                GlassChrome.UpdateToast($"{p.Message}{suffix}");
            });
            var (ok, message) = await FlagWallpaperService.ApplyAsync(flagCode, ct, progress).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
                return;
            GlassChrome.UpdateToast(ok ? "壁纸已应用到桌面" : message);
            // A short pause keeps the result text visible before the busy toast is swapped for a
            // timed one.
            await Task.Delay(280).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
                return;
            GlassChrome.DismissToast();
            GlassChrome.Toast(ok ? message : $"壁纸未更换：{message}", null, 2200);
            if (ok)
            {
                // Only success records the flag and time, so a failed apply is retried on the next
                // trigger without a ten-minute wait.
                _lastOrbWallpaperFlag = flagCode;
                _lastOrbWallpaperUtc = DateTime.UtcNow;
            }

            _log?.Info(ok ? $"Orb wallpaper synced: {flagCode}" : $"Orb wallpaper skip: {message}");
        }
        catch (OperationCanceledException)
        {
            // 用户主动切换小球时会取消上一轮任务，属于正常路径，不弹「壁纸切换失败」打扰引导
        }
        catch (Exception ex)
        {
            GlassChrome.DismissToast();
            GlassChrome.Toast($"壁纸切换失败：{ex.Message}", null, 2200);
            _log?.Warn($"Orb wallpaper failed: {ex.Message}");
        }
        finally
        {
            // A cancelled run clears its busy toast here, because the catch above shows nothing,
            // unless a newer run has started and shows its own.
            if (ct.IsCancellationRequested && _orbWallpaperCts?.Token == ct)
                GlassChrome.DismissToast();
        }
    }

    /// <summary>
    /// Does nothing unless organizing with the orb is on and the fences module is installed; a null
    /// store does not block. A shown orb brings fences back and hides native icons; a hidden orb
    /// hides live fences and shows icons.
    /// </summary>
    private void ApplyDesktopOrganizeForOrb(bool orbVisible)
    {
        if (_appConfig == null || _fences == null || _log == null)
            return;
        if (!_appConfig.DesktopOrganizeWithOrb)
            return;
        // 没装桌面栅栏模组就别动原生图标
        if (_store != null && !_store.IsInstalled("desktop-fences"))
            return;
        try
        {
            if (orbVisible)
            {
                // Fences are restored from the saved layout when none are live, or shown when some
                // are; with neither, only the icons are hidden.
                if (_fences.Layout.Fences.Count > 0 || _fences.FenceCount > 0)
                {
                    if (_fences.FenceCount == 0)
                        _fences.RestoreIfAny();
                    else
                        _fences.SetFencesVisible(true);
                }
                DesktopNativeIcons.SetHidden(true);
                _log.Info("Desktop organize with orb: fences on, icons hidden");
            }
            else
            {
                if (_fences.FenceCount > 0)
                    _fences.SetFencesVisible(false);
                DesktopNativeIcons.SetHidden(false);
                _log.Info("Desktop organize with orb: fences off, icons shown");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Desktop organize with orb failed: {ex.Message}");
            // A failure while hiding forces icons visible so the desktop is not left without them.
            if (!orbVisible)
                DesktopNativeIcons.EnsureVisibleOnExit();
        }
    }

    /// <summary>
    /// The same hotkey toggles: it stops an active recording, otherwise begins a capture.
    /// </summary>
    private void OnCaptureHotkey()
    {
        if (_capture == null)
            return;
        if (_capture.IsRecording)
        {
            _ = StopCaptureRecordingAsync();
            return;
        }
        _capture.BeginCapture();
    }

    private async Task StopCaptureRecordingAsync()
    {
        if (_capture == null)
            return;
        await _capture.StopRecordingAsync();
    }

    /// <summary>
    /// Starting a recording brings back a hidden orb only when the capture service is not set to
    /// hide it; stopping only updates the orb's state.
    /// </summary>
    private void OnRecordingStateChanged(bool recording, TimeSpan elapsed)
    {
        _orb?.SetRecordingState(recording, elapsed);
        if (!recording)
            return;
        if (_capture is { HideOrbOnRecord: false } && _orb is { IsVisible: false })
            ShowOrb(syncWallpaper: false);
    }

    /// <summary>
    /// Restores native icons and the original wallpaper first, then cancels background work and
    /// disposes services. The pinned temps window is closed with its handler detached, so
    /// TempsPinned stays saved and OnStartup pins it again next time. Shutdown then raises OnExit,
    /// whose repeated cleanup finds most fields already null.
    /// </summary>
    private void ExitApp()
    {
        _log?.Info("Exit requested from tray");
        DesktopNativeIcons.EnsureVisibleOnExit();
        _orbWallpaperCts?.Cancel();
        FenceGuideWindow.DismissOpen();
        DesktopWallpaper.RestoreOriginalOnExit();
        _activateCts?.Cancel();
        if (_pinnedTemps != null)
        {
            var pinned = _pinnedTemps;
            _pinnedTemps = null;
            pinned.Closed -= OnPinnedTempsClosed;
            try { pinned.Close(); } catch { /* */ }
        }
        _statsPoller?.Dispose();
        _audioOutputFeedback?.Dispose();
        _audioOutputFeedback = null;
        _tempPoller?.Dispose();
        _tempPoller = null;
        _fences?.Dispose();
        _fences = null;
        _fenceHotkey?.Dispose();
        _fenceHotkey = null;
        _capture?.Dispose();
        _capture = null;
        _orb?.PrepareExit();
        _hub?.PrepareExit();
        if (_trayMenu != null)
        {
            _trayMenu.Close();
            _trayMenu = null;
        }

        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        Shutdown();
    }

    private void OnFencesPresented()
    {
        if (_config == null || _appConfig == null)
            return;
        // Deferred to idle so the guide opens after the fences are on screen.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            FenceGuideWindow.TryShow(_config, _appConfig, false);
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Replaces any existing hook; the predicate reports whether a window handle belongs to a
    /// fence. Failure to install is only logged.
    /// </summary>
    private void StartFenceHotkey()
    {
        if (_fences == null || _log == null)
            return;
        _fenceHotkey?.Dispose();
        _fenceHotkey = new DoubleSpaceFenceHotkey(
            Dispatcher,
            hwnd => _fences?.OwnsHwnd(hwnd) == true);
        _fenceHotkey.DoubleTapped += OnFenceDoubleSpace;
        if (_fenceHotkey.TryStart())
            _log.Info("Fence hotkey ready: double-tap Space on desktop");
        else
            _log.Warn("Failed to install double-Space fence hotkey");
    }

    /// <summary>
    /// Double-space toggles fences only when the module is installed and at least one live or saved
    /// fence exists.
    /// </summary>
    private void OnFenceDoubleSpace()
    {
        if (_fences == null)
            return;
        if (_store != null && !_store.IsInstalled("desktop-fences"))
            return;
        if (_fences.FenceCount == 0 && _fences.Layout.Fences.Count == 0)
            return;
        _fences.ToggleVisible();
        _log?.Info($"Fence toggled by double-Space → visible={_fences.FencesVisible}");
    }

    /// <summary>
    /// Walks up from an opened tooltip to its hosting <see cref="System.Windows.Controls.Primitives.Popup"/>
    /// and turns on AllowsTransparency so glass-styled tooltips render without an opaque backdrop.
    /// </summary>
    private static void OnGlassToolTipOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.ToolTip tip)
            return;
        // Deferred to Loaded priority so the tooltip sits in its popup's tree when the walk runs.
        tip.Dispatcher.BeginInvoke(new Action(() =>
        {
            DependencyObject? node = tip;
            while (node != null)
            {
                if (node is System.Windows.Controls.Primitives.Popup popup)
                {
                    popup.AllowsTransparency = true;
                    return;
                }
                // Visual parents are tried first; where the visual chain ends, the logical parent
                // carries the walk on toward the Popup.
                node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs for every Shutdown, a second launch's included. Desktop restores and service disposal
    /// run only in the owning process, so an exiting second launch leaves the running instance's
    /// icons and wallpaper alone.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // 兜底：正常退出路径已经还原过，这里再还原一次。
        if (_ownsSingleInstance)
        {
            DesktopNativeIcons.EnsureVisibleOnExit();
            FenceGuideWindow.DismissOpen();
            DesktopWallpaper.RestoreOriginalOnExit();
        }

        _activateCts?.Cancel();
        _activateCts?.Dispose();
        if (_ownsSingleInstance)
        {
            _statsPoller?.Dispose();
            _statsPoller = null;
            _audioOutputFeedback?.Dispose();
            _audioOutputFeedback = null;
            _tempPoller?.Dispose();
            _tempPoller = null;
            _fences?.Dispose();
            _fences = null;
            _fenceHotkey?.Dispose();
            _fenceHotkey = null;
            _capture?.Dispose();
            _capture = null;
            if (_trayMenu != null)
            {
                _trayMenu.Close();
                _trayMenu = null;
            }
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
            _trayBitmap?.Dispose();
            _trayBitmap = null;
        }
        // ReleaseMutex is called only by the owner; any error is ignored so disposal and
        // base.OnExit still run.
        try { if (_ownsSingleInstance) _mutex?.ReleaseMutex(); } catch { /* */ }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Set once in OnStartup from createdNew; gates the cleanup and mutex release in OnExit.
    /// </summary>
    private bool _ownsSingleInstance;
}
