/*
 * Polls hardware sensors through LibreHardwareMonitor on a background task and publishes one
 * snapshot of temperatures, loads, VRAM use and power per tick. Start launches a loop that calls
 * SampleAndPublish once per interval. Each sample, under _gate, opens the Computer lazily,
 * refreshes every hardware node with the visitor, and reduces the raw sensor lists to one value
 * per component by matching name keys, with fallbacks. The result is stored in Latest and raised
 * through Updated on the dispatcher thread. Pause and Stop cancel the loop, and a session counter
 * stops a late hardware release from closing a Computer that a newer Start is using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LibreHardwareMonitor.Hardware;
using Application = System.Windows.Application;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace PelreLin.Desktop.Services;

/// <summary>
/// Result of one sample; any reading stays null when no sensor passes the filters and key matching
/// in ReadSnapshot.
/// </summary>
public sealed class HardwareTempSnapshot
{
    public float? CpuCelsius { get; init; }
    public float? GpuCelsius { get; init; }
    public float? GpuHotSpotCelsius { get; init; }
    public float? GpuMemoryCelsius { get; init; }
    public float? GpuVramUsedMb { get; init; }
    public float? GpuVramTotalMb { get; init; }
    public float? GpuLoadPercent { get; init; }
    public float? CpuLoadPercent { get; init; }

    /// <summary>CPU package power from LHM (W)</summary>
    public float? CpuPowerWatts { get; init; }
    /// <summary>Discrete GPU board power from LHM (W)</summary>
    public float? GpuPowerWatts { get; init; }
    /// <summary>CPU + GPU from sensors, else estimated CPU + GPU + platform (W)</summary>
    public float? TotalPowerWatts { get; init; }
    public bool PowerIsEstimated { get; init; }

    public float? MotherboardCelsius { get; init; }
    public float? MemoryCelsius { get; init; }
    public float? StorageCelsius { get; init; }
    public float? BatteryCelsius { get; init; }
    public string? GpuName { get; init; }
    public string? StorageName { get; init; }
    public int StorageCount { get; init; }

    /// <summary>
    /// Needs both values and a total above 1 MB; for example, 3000 used of 8000 total gives 37.5,
    /// and the result is clamped to 0..100.
    /// </summary>
    public float? GpuVramUsedPercent =>
        GpuVramUsedMb is { } used && GpuVramTotalMb is { } total && total > 1
            ? Math.Clamp(used * 100f / total, 0f, 100f)
            : null;

    /// <summary>
    /// Set when the object is built, which is when ReadSnapshot returns or when an empty snapshot
    /// is made after a failed open.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

public sealed class HardwareTempPoller : IDisposable
{
    private readonly LoggingService _log;
    private readonly TimeSpan _interval;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Null until EnsureOpenUnlocked succeeds, and reset to null by CloseComputerUnlocked; read and
    /// written only under _gate.
    /// </summary>
    private Computer? _computer;
    /// <summary>
    /// Blocks further open attempts after a failure until the next Start resets it.
    /// </summary>
    private bool _openFailed;
    /// <summary>
    /// These one-time log flags are never reset, so each message is written at most once per poller
    /// instance.
    /// </summary>
    private bool _loggedOpenFail;
    private bool _loggedCpuMiss;
    private bool _loggedPower;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked, so a sample that overlaps a running one returns at
    /// once.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// Incremented by each Start; Pause records it so its deferred release can tell whether a newer
    /// Start has happened since.
    /// </summary>
    private int _session;
    /// <summary>
    /// Guards _cts, _loop, _session, _computer and the open-failure state.
    /// </summary>
    private readonly object _gate = new();
    private readonly UpdateVisitor _visitor = new();

    public event Action<HardwareTempSnapshot>? Updated;
    /// <summary>
    /// Written from the background loop without the lock.
    /// </summary>
    public HardwareTempSnapshot? Latest { get; private set; }

    public HardwareTempPoller(LoggingService log, TimeSpan? interval = null)
    {
        _log = log;
        _interval = interval ?? TimeSpan.FromSeconds(2.5);
        // Captured at construction; without a WPF application it falls back to the dispatcher of
        // the constructing thread.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }

    public void Start()
    {
        lock (_gate)
        {
            // Already running: a second Start does nothing.
            if (_cts is not null)
                return;

            // Gives hardware one new open attempt after an earlier failure.
            _openFailed = false;
            _session++;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The token also goes to Task.Run, so if it is cancelled before the task starts, the
            // loop body never runs.
            _loop = Task.Run(() => RunLoopAsync(token), token);
        }

        _log.Info("HardwareTempPoller started (background)");
    }

    public void Stop() => Pause(releaseHardware: false);

    /// <summary>
    /// Stops sampling. releaseHardware also closes the hardware monitor.
    /// </summary>
    public void Pause(bool releaseHardware = true)
    {
        Task? loop;
        CancellationTokenSource? cts;
        int session;

        lock (_gate)
        {
            // The running state is swapped out under the lock, so a Start called right after this
            // can begin a new loop at once.
            cts = _cts;
            loop = _loop;
            session = _session;
            _cts = null;
            _loop = null;
        }

        try { cts?.Cancel(); } catch { /* ignore */ }

        // The wait of up to 2 seconds and the cleanup run on the thread pool, so Pause returns
        // without blocking its caller.
        _ = Task.Run(() =>
        {
            try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* ignore */ }
            cts?.Dispose();
            if (!releaseHardware)
            {
                _log.Info("HardwareTempPoller paused (hardware kept)");
                return;
            }

            lock (_gate)
            {
                // A Start after this Pause changes _session or sets _cts; closing then would pull
                // the hardware out from under the new loop.
                if (_session != session || _cts is not null)
                    return;
                CloseComputerUnlocked();
            }

            _log.Info("HardwareTempPoller paused (hardware released)");
        });
    }

    public void Dispose() => Pause(releaseHardware: true);

    private async Task RunLoopAsync(CancellationToken token)
    {
        // The first sample is taken right away, and later ones follow after each interval.
        while (!token.IsCancellationRequested)
        {
            SampleAndPublish();
            try
            {
                // Cancelling during the delay throws, which ends the loop without a further
                // sample.
                await Task.Delay(_interval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void SampleAndPublish()
    {
        // Exchange returns the old value, so 1 means another sample still holds the flag.
        if (Interlocked.Exchange(ref _sampling, 1) == 1)
            return; // skip overlapping samples

        try
        {
            HardwareTempSnapshot snap;
            lock (_gate)
            {
                // A Pause that ran while this sample waited for the lock cancels the sample, and
                // nothing is published.
                if (_cts is null)
                    return;

                EnsureOpenUnlocked();
                if (_computer is null)
                {
                    // When opening failed, an empty snapshot (every value null, count 0) is still
                    // published.
                    snap = new HardwareTempSnapshot();
                }
                else
                {
                    try
                    {
                        // The visitor refreshes sensor values before they are read.
                        _computer.Accept(_visitor);
                        snap = ReadSnapshot(_computer);
                        MaybeLogCpuMiss(_computer, snap.CpuCelsius);
                        MaybeLogPower(snap);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("HardwareTempPoller: " + ex.Message);
                        // After a read error nothing is published, and Latest keeps the previous
                        // snapshot.
                        return;
                    }
                }
            }

            Latest = snap;
            var updated = Updated;
            if (updated is null)
                return;

            // Handlers are called directly on the dispatcher thread; otherwise they are queued at
            // Background priority, so they always run there.
            if (_dispatcher.CheckAccess())
                updated(snap);
            else
                _dispatcher.BeginInvoke(DispatcherPriority.Background, updated, snap);
        }
        finally
        {
            // Runs on every early return too, so later samples are not skipped forever.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    private void EnsureOpenUnlocked()
    {
        if (_computer is not null || _openFailed)
            return;

        try
        {
            // CPU/GPU/board/storage/memory only — battery, EC, PSU, net off (less MSR “plugin” churn)
            var c = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = true,
                IsMemoryEnabled = true,
                IsBatteryEnabled = false,
                IsControllerEnabled = false,
                IsNetworkEnabled = false,
                IsPsuEnabled = false
            };
            // If Open throws, _openFailed stays set and no retry happens until the next Start.
            c.Open();
            _computer = c;
        }
        catch (Exception ex)
        {
            _openFailed = true;
            if (!_loggedOpenFail)
            {
                _loggedOpenFail = true;
                _log.Warn($"HardwareTempPoller open failed: {ex.Message}");
            }
        }
    }

    private void CloseComputerUnlocked()
    {
        if (_computer is null)
            return;
        try { _computer.Close(); } catch { /* ignore */ }
        _computer = null;
    }

    /// <summary>
    /// Walks the hardware list once. CPU, memory, motherboard and battery take their value from the
    /// first node that yields one (??=), the GPU fields come from the GPU with the hottest core,
    /// and storage keeps the hottest drive plus a count of drives with a reading.
    /// </summary>
    private static HardwareTempSnapshot ReadSnapshot(Computer computer)
    {
        float? cpu = null, gpu = null, hot = null, gpuMem = null, vram = null, vramTotal = null, gl = null, cpuLoad = null;
        float? cpuW = null, gpuW = null;
        float? mobo = null, mem = null, bat = null;
        string? gpuName = null, storeName = null;
        var storeCount = 0;
        float? storeTemp = null;

        foreach (var hw in computer.Hardware)
        {
            switch (hw.HardwareType)
            {
                case HardwareType.Cpu:
                    var cpuTemps = CollectTemps(hw);
                    // Keys are tried in priority order, and the first key found in any sensor name
                    // wins; if none match, the hottest core-like sensor is used.
                    cpu ??= PickByKeys(cpuTemps,
                        "CPU Package",
                        "Package",
                        "Tctl/Tdie",
                        "CPU (Tctl",
                        "Tctl",
                        "Tdie",
                        "CPU Die",
                        "Core Max",
                        "CCD Average",
                        "CCD1",
                        "CCD2",
                        "CPU Thermistor",
                        "CPU")
                        ?? PickMaxCore(cpuTemps);

                    // Total load comes first, then a core load; values outside 0..100 have already
                    // been dropped.
                    var cpuLoadSensors = CollectByType(hw, SensorType.Load, v => v is >= 0 and <= 100);
                    cpuLoad ??= PickByKeys(cpuLoadSensors, "CPU Total", "Total")
                                ?? PickByKeys(cpuLoadSensors, "CPU Core #1", "Core");

                    // Power readings at or below 0.5 W or at or above 800 W are filtered out
                    // before matching.
                    var cpuPowerSensors = CollectByType(hw, SensorType.Power, v => v > 0.5f && v < 800f);
                    cpuW ??= PickByKeys(cpuPowerSensors, "CPU Package", "Package")
                             ?? PickByKeys(cpuPowerSensors, "CPU Core", "Core Power", "Power");
                    break;

                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                {
                    var temps = CollectTemps(hw);
                    var gCore = PickByKeys(temps, "GPU Core") ?? PickByKeys(temps, "GPU Temperature", "Temperature");
                    var gHot = PickByKeys(temps, "Hot Spot", "GPU Hot Spot", "Hotspot");
                    var gMem = PickByKeys(temps, "GPU Memory", "Memory Junction", "Mem Junction", "VRAM", "GDDR");
                    var vramSensors = CollectByType(hw, SensorType.SmallData);
                    var loadSensors = CollectByType(hw, SensorType.Load, v => v is >= 0 and <= 100);
                    var powerSensors = CollectByType(hw, SensorType.Power, v => v > 0.5f && v < 800f);
                    var vramUsed = PickByKeys(vramSensors, "GPU Memory Used") ?? PickByKeys(vramSensors, "D3D Dedicated Memory Used");
                    var gpuVramTotal = PickByKeys(vramSensors, "GPU Memory Total") ?? PickByKeys(vramSensors, "D3D Dedicated Memory Total");
                    var loadFromSensor = PickByKeys(loadSensors, "GPU Core", "D3D 3D");
                    var gpuPower = PickByKeys(powerSensors, "GPU Power", "GPU Package", "Power", "Chip Power");
                    // Derives the total from used plus free when no total sensor exists; for
                    // example, 2048 used and 6144 free give 8192.
                    if (gpuVramTotal is null && vramUsed is { } used)
                    {
                        var free = PickByKeys(vramSensors, "GPU Memory Free") ?? PickByKeys(vramSensors, "D3D Dedicated Memory Free");
                        if (free is { } freeMb)
                            gpuVramTotal = used + freeMb;
                    }

                    if (gHot is { } hotV && gCore is { } coreV && MathF.Abs(coreV - hotV) < 0.1f)
                    {
                        if (temps.Any(s => s.Name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase)))
                            gCore = PickByKeys(temps, "GPU Core");
                    }

                    // Among several GPUs, the one with the highest core temperature supplies every
                    // GPU field together; break leaves the switch.
                    if (gCore is { } gc && (gpu is null || gc > gpu))
                    {
                        gpu = gc;
                        hot = gHot;
                        gpuMem = gMem;
                        vram = vramUsed;
                        vramTotal = gpuVramTotal;
                        gl = loadFromSensor;
                        gpuW = gpuPower;
                        gpuName = hw.Name;
                        break;
                    }

                    // A GPU with no core temperature but some other reading is used only while no
                    // GPU has been chosen, with its hot spot standing in for the core value.
                    if (gpu is null && (gHot.HasValue || gMem.HasValue || gCore.HasValue || vramUsed.HasValue || loadFromSensor.HasValue || gpuPower.HasValue))
                    {
                        gpu = gCore ?? gHot;
                        hot = gHot;
                        gpuMem = gMem;
                        vram = vramUsed;
                        vramTotal = gpuVramTotal;
                        gl = loadFromSensor;
                        gpuW = gpuPower;
                        gpuName = hw.Name;
                    }
                    break;
                }

                case HardwareType.Motherboard:
                    // Named sensors come first, then the median of all board temperatures, which a
                    // single stray reading cannot set on its own.
                    mobo ??= PickByKeys(CollectTemps(hw), "System", "Chipset", "Motherboard", "PCH", "Ambient", "Temperature #1", "Temp1")
                              ?? PickMedian(CollectTemps(hw));
                    break;

                case HardwareType.Memory:
                    mem ??= PickByKeys(CollectTemps(hw), "Temperature", "DIMM", "Memory")
                             ?? PickMax(CollectTemps(hw));
                    break;

                case HardwareType.Storage:
                    // Each drive uses its composite or general reading, else its hottest sensor;
                    // drives with no temperature are not counted.
                    var ss = PickByKeys(CollectTemps(hw), "Composite", "Temperature", "Airflow")
                             ?? PickMax(CollectTemps(hw));
                    if (ss is { } v)
                    {
                        storeCount++;
                        if (storeTemp is null || v > storeTemp)
                        {
                            storeTemp = v;
                            storeName = hw.Name;
                        }
                    }
                    break;

                case HardwareType.Battery:
                    bat ??= PickByKeys(CollectTemps(hw), "Temperature", "Battery")
                             ?? PickMax(CollectTemps(hw));
                    break;
            }
        }

        // Memory without its own node is looked up in motherboard sensors with DIMM-like names,
        // only when a board temperature was found.
        if (mem is null && mobo is not null)
        {
            foreach (var hw in computer.Hardware.Where(h => h.HardwareType == HardwareType.Motherboard))
            {
                var t = PickByKeys(CollectTemps(hw), "DIMM", "Memory", "DRAM", "SODIMM");
                if (t is { } mv)
                {
                    mem = mv;
                    break;
                }
            }
        }

        // Total power: sum of CPU + GPU sensors, else utilization estimate incl. platform
        bool estimated = false;
        float? total = null;
        // Sensor path: a missing side counts as 0; for example, a 45 W CPU with no GPU sensor
        // gives 45, and a sum below 1 W gives null.
        if (cpuW is not null || gpuW is not null)
        {
            total = (cpuW ?? 0f) + (gpuW ?? 0f);
            if (total < 1f) total = null;
        }
        else
        {
            // Estimate path: with a CPU load of 40 the CPU part is 65 × 0.4 = 26 W; a GPU named
            // with "GTX" and no load uses 5% of 150 = 7.5 W; the total is 30 + 26 + 7.5 = 63.5 W.
            // The CPU share is never below 5% and the GPU share never below 2%.
            const float cpuTdp = 65f;
            var gpuTdp = EstimateGpuTdp(gpuName);
            const float platform = 30f;
            var c = cpuTdp * Math.Clamp((cpuLoad ?? 15f) / 100f, 0.05f, 1f);
            var g = gpuTdp * Math.Clamp((gl ?? 5f) / 100f, 0.02f, 1f);
            cpuW = c;
            // The estimates replace the null sensor values, so the snapshot carries non-null CPU
            // power and, when a GPU name exists, GPU power, marked by PowerIsEstimated.
            gpuW = gpuName is not null ? g : null;
            total = platform + c + (gpuW ?? 0);
            estimated = true;
        }

        return new HardwareTempSnapshot
        {
            CpuCelsius = cpu,
            GpuCelsius = gpu,
            GpuHotSpotCelsius = hot,
            GpuMemoryCelsius = gpuMem,
            GpuVramUsedMb = vram,
            GpuVramTotalMb = vramTotal,
            GpuLoadPercent = gl,
            CpuLoadPercent = cpuLoad,
            CpuPowerWatts = cpuW,
            GpuPowerWatts = gpuW,
            TotalPowerWatts = total,
            PowerIsEstimated = estimated,
            MotherboardCelsius = mobo,
            MemoryCelsius = mem,
            StorageCelsius = storeTemp,
            BatteryCelsius = bat,
            GpuName = gpuName,
            StorageName = storeName,
            StorageCount = storeCount
        };
    }

    /// <summary>Rough TDP by GPU model for utilization-based wattage estimate.</summary>
    private static float EstimateGpuTdp(string? gpuName)
    {
        // Order matters: integrated graphics are checked first, then named high-end series, then
        // any other discrete name, else 75 W; for example, "NVIDIA GeForce RTX 3060" contains "rtx
        // 30" and gives 220.
        if (string.IsNullOrWhiteSpace(gpuName))
            return 15f;
        var n = gpuName.ToLowerInvariant();
        if (n.Contains("intel") && (n.Contains("uhd") || n.Contains("iris") || n.Contains("graphics")))
            return 15f;
        if (n.Contains("radeon graphics") || (n.Contains("vega") && n.Contains("graphics")))
            return 15f;
        if (n.Contains("rtx 40") || n.Contains("rtx 30") || n.Contains("rx 7") || n.Contains("rx 6"))
            return 220f;
        if (n.Contains("gtx") || n.Contains("rtx") || n.Contains("radeon"))
            return 150f;
        return 75f;
    }

    /// <summary>
    /// Logs the power values of the first successfully read snapshot only.
    /// </summary>
    private void MaybeLogPower(HardwareTempSnapshot snap)
    {
        if (_loggedPower)
            return;
        _loggedPower = true;
        _log.Info($"Power sensors: cpu={snap.CpuPowerWatts?.ToString("0.0") ?? "--"}W gpu={snap.GpuPowerWatts?.ToString("0.0") ?? "--"}W total={snap.TotalPowerWatts?.ToString("0.0") ?? "--"}W estimated={snap.PowerIsEstimated}");
    }

    /// <summary>
    /// Logs once, when the CPU temperature is missing: either that no CPU node exists, or up to 12
    /// name=value pairs of its valid temperatures, which show what the keys failed to match.
    /// </summary>
    private void MaybeLogCpuMiss(Computer computer, float? cpu)
    {
        if (cpu is not null || _loggedCpuMiss)
            return;

        var cpuHw = computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu).ToList();
        if (cpuHw.Count == 0)
        {
            _loggedCpuMiss = true;
            _log.Warn("HardwareTemp: no CPU hardware node from LibreHardwareMonitor");
            return;
        }

        var names = cpuHw
            .SelectMany(h => CollectTemps(h))
            .Select(s => $"{s.Name}={s.Value:0.0}")
            .Take(12)
            .ToList();

        _loggedCpuMiss = true;
        _log.Warn(names.Count == 0
            ? "HardwareTemp: CPU node present (" + cpuHw[0].Name + ") but no temperature sensors"
            : "HardwareTemp: CPU temp unmatched, sensors: " + string.Join(", ", names));
    }

    /// <summary>
    /// Temperatures at or below 1 °C or at or above 150 °C are treated as invalid and dropped.
    /// </summary>
    private static List<(string Name, float Value)> CollectTemps(IHardware hardware)
    {
        return CollectByType(hardware, SensorType.Temperature, v => v is > 1f and < 150f);
    }

    /// <summary>
    /// Collects depth-first, with each node's own sensors before its sub-hardware, and this order
    /// decides which match PickByKeys returns first.
    /// </summary>
    private static List<(string Name, float Value)> CollectByType(
        IHardware hardware,
        SensorType type,
        Func<float, bool>? accept = null)
    {
        var list = new List<(string, float)>();

        void Walk(IHardware h)
        {
            foreach (var s in h.Sensors)
            {
                if (s.SensorType != type || s.Value is not { } raw)
                    continue;
                var v = (float)raw;
                if (accept is not null && !accept(v))
                    continue;
                // SmallData values in MB below 1 or above 262144 are dropped, whatever the accept
                // filter allowed.
                if (type == SensorType.SmallData && v is < 1f or > 262144f)
                    continue;
                list.Add((s.Name, v));
            }

            foreach (var sub in h.SubHardware)
                Walk(sub);
        }

        Walk(hardware);
        return list;
    }

    /// <summary>
    /// Keys go in the outer loop, so key priority beats sensor order; matching is a
    /// case-insensitive substring match, and a default tuple with a null Name means no hit.
    /// </summary>
    private static float? PickByKeys(List<(string Name, float Value)> sensors, params string[] keys)
    {
        if (sensors.Count == 0)
            return null;

        foreach (var key in keys)
        {
            var hit = sensors.FirstOrDefault(s =>
                s.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
            if (hit.Name is not null)
                return hit.Value;
        }

        return null;
    }

    /// <summary>
    /// Takes the maximum over core-named sensors other than "Distance" and GPU ones, else the
    /// maximum of all readings.
    /// </summary>
    private static float? PickMaxCore(List<(string Name, float Value)> sensors)
    {
        var cores = sensors
            .Where(s => s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase)
                        && !s.Name.Contains("Distance", StringComparison.OrdinalIgnoreCase)
                        && !s.Name.Contains("GPU", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Value)
            .ToList();
        return cores.Count > 0 ? cores.Max() : PickMax(sensors);
    }

    private static float? PickMax(List<(string Name, float Value)> sensors)
        => sensors.Count == 0 ? null : sensors.Max(s => s.Value);

    /// <summary>
    /// For an even count this takes the upper middle; for example, [30, 40, 50, 60] gives index 2,
    /// which is 50.
    /// </summary>
    private static float? PickMedian(List<(string Name, float Value)> sensors)
    {
        if (sensors.Count == 0)
            return null;
        var values = sensors.Select(s => s.Value).OrderBy(v => v).ToList();
        return values[values.Count / 2];
    }

    /// <summary>
    /// Calls Update on every hardware node and recurses into sub-hardware; sensors and parameters
    /// need no work, since Update refreshes them.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
                sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
