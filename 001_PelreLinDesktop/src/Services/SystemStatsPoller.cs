namespace PelreLin.Desktop.Services;

/// <summary>
/// Samples <see cref="PelrelinCoreService"/> on a timer and raises <see cref="Updated"/> on the
/// thread that created it (the UI thread). Faster while the hub is open.
/// </summary>
public sealed class SystemStatsPoller : IDisposable
{
    private static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(2);

    private readonly PelrelinCoreService _core;
    private readonly LoggingService _log;
    private readonly SynchronizationContext? _context;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;
    private TimeSpan _interval = IdleInterval;
    private bool _disposed;

    public SystemStatsPoller(PelrelinCoreService core, LoggingService log)
    {
        _core = core;
        _log = log;
        _context = SynchronizationContext.Current;
    }

    public event Action<SystemStatsSnapshot>? Updated;

    public SystemStatsSnapshot? Latest { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer != null) return;
            _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, _interval);
        }
    }

    public void SetActiveMode(bool active)
    {
        lock (_gate)
        {
            _interval = active ? ActiveInterval : IdleInterval;
            _timer?.Change(_interval, _interval);
        }
    }

    private void Tick()
    {
        SystemStatsSnapshot snapshot;
        try
        {
            lock (_core)
                snapshot = _core.Sample();
        }
        catch (Exception ex)
        {
            _log.Warn($"Stats sample failed: {ex.Message}");
            return;
        }
        Latest = snapshot;
        if (_context != null)
            _context.Post(_ => { if (!_disposed) Updated?.Invoke(snapshot); }, null);
        else
            Updated?.Invoke(snapshot);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
