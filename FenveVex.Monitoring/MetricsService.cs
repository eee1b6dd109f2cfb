/*
 * Periodically builds a MetricsSnapshot of CPU, RAM, GPU, board sensors, drives and network
 * adapters, and publishes it through Latest and SnapshotReady. The constructor starts
 * InitializeHardware on the thread pool; it opens a LibreHardwareMonitor Computer and caches the
 * hardware nodes that BuildSnapshot reads. Start creates a timer. OnTick ignores ticks until
 * initialization has completed and lets only one tick run at a time; RunTick then builds and
 * stores the snapshot. CPU values that the library leaves empty are filled from
 * CpuFallbackSampler. Dispose stops the timer and hands teardown to a short, bounded background
 * task.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;
using FenveVex.Monitoring.Hardware;
using FenveVex.Monitoring.IO;
using LibreHardwareMonitor.Hardware;

namespace FenveVex.Monitoring;

/// <summary>Tunable sampler settings.</summary>
public sealed class MetricsOptions
{
    /// <summary>
    /// Desired sampling interval in milliseconds (clamped to 200–60 000 ms at the point of use).
    /// Changing this property directly will NOT update a running <see cref="MetricsService"/>;
    /// use <see cref="MetricsService.ChangePollInterval"/> instead, which also restarts the timer.
    /// </summary>
    public int PollIntervalMs { get; set; } = 1000;

    /// <summary>Computed, clamped interval based on <see cref="PollIntervalMs"/>. Read-only snapshot value.</summary>
    public TimeSpan PollInterval => TimeSpan.FromMilliseconds(Math.Clamp(PollIntervalMs, 200, 60000));

    /// <summary>Whether to include GPU sensors in each snapshot.</summary>
    public bool IncludeGpu { get; set; } = true;
    /// <summary>Whether to include drive I/O counters in each snapshot.</summary>
    public bool IncludeDrives { get; set; } = true;
    /// <summary>Whether to include network adapter counters in each snapshot.</summary>
    public bool IncludeNetwork { get; set; } = true;
}

/// <summary>
/// Combines LibreHardwareMonitor (CPU/RAM/GPU) with Windows performance counters (drives, network).
/// Hardware discovery runs once on a background task; sampling runs on a periodic thread-pool timer.
/// </summary>
public sealed class MetricsService : IMetricsService, IDisposable
{
    /// <summary>
    /// Guards only _latest, so readers of Latest get a whole snapshot written by the timer thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly Stopwatch _watch = new();
    private readonly MetricsOptions _options;

    private Computer? _computer;
    private IHardware? _cpuHardware;
    private IHardware? _ramHardware;
    private IReadOnlyList<IHardware> _gpuHardware = Array.Empty<IHardware>();
    private IHardware? _board;
    private DriveSampler? _driveSampler;
    private NetworkSampler? _networkSampler;
    /// <summary>
    /// Used when the library gives no CPU reading or leaves load, per-thread load, clock or
    /// temperature empty.
    /// </summary>
    private readonly CpuFallbackSampler _cpuFallback = new();
    private readonly AmdPowerTelemetry _amdPower = new();
    private IHardware[] _cpuNodes = Array.Empty<IHardware>();
    /// <summary>
    /// On Arm64, the snapshot never carries the sensor hint.
    /// </summary>
    private readonly bool _sensorsUnsupported = RuntimeInformation.OSArchitecture == Architecture.Arm64;
    private string? _sensorHint;

    private MetricsSnapshot _latest = MetricsSnapshot.Empty;
    private Timer? _timer;
    private bool _running;
    private bool _disposed;
    private readonly Task _initTask;
    /// <summary>
    /// Holds 1 while a tick runs; OnTick swaps it so timer callbacks and the post-initialization
    /// call never overlap.
    /// </summary>
    private int _ticking;
    private bool _firstTickTraced, _firstSnapshotTraced;

    /// <summary>
    /// LogHardwareWarning uses this field, the timestamp and the repeat count to collapse identical
    /// messages.
    /// </summary>
    private string? _lastHardwareWarning;
    private long _hardwareWarningTimestamp;
    private int _hardwareWarningRepeats;

    /// <param name="options">Sampling settings, including the poll interval and which sensor groups to include.</param>
    public MetricsService(MetricsOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Hardware discovery starts at once, before Start; ticks return early until this task
        // completes.
        _initTask = Task.Run(InitializeHardware);
    }

    /// <summary>Fires after every successful sample with the newly captured snapshot.</summary>
    public event Action<MetricsSnapshot>? SnapshotReady;

    public MetricsSnapshot Latest { get { lock (_gate) return _latest; } }
    public bool IsRunning => _running;
    public TimeSpan PollInterval => _options.PollInterval;

    /// <summary>Starts the polling timer. Safe to call only once; subsequent calls are no-ops.</summary>
    public void Start()
    {
        if (_running || _disposed) return;
        _running = true;
        // The first tick is due after 150 ms, and later ones follow at the clamped interval; for
        // example, 50 ms becomes 200 ms.
        _timer = new Timer(OnTick, null, TimeSpan.FromMilliseconds(150), _options.PollInterval);
        // Runs one tick as soon as discovery ends, whether it succeeded or threw, so the first
        // snapshot does not wait for the next timer period.
        _initTask.ContinueWith(_ => OnTick(null), TaskScheduler.Default);
        Log.Info($"MetricsService started (interval {_options.PollIntervalMs} ms)");
    }

    /// <summary>Stops the polling timer. Does not dispose the hardware session.</summary>
    public void Stop()
    {
        _running = false;
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Updates the polling interval and restarts the timer if currently running.
    /// Always use this instead of setting <see cref="MetricsOptions.PollIntervalMs"/> directly.
    /// </summary>
    /// <param name="milliseconds">New interval in milliseconds; clamped to 200–60 000 ms.</param>
    public void ChangePollInterval(int milliseconds)
    {
        _options.PollIntervalMs = Math.Clamp(milliseconds, 200, 60000);
        // Change reschedules the existing timer, so the next tick comes one full interval from
        // now; when stopped, the next Start uses the new value.
        if (_running && _timer is not null) _timer.Change(_options.PollInterval, _options.PollInterval);
    }

    private void InitializeHardware()
    {
        var sw = Stopwatch.StartNew();
        SensorDriver.LogStatus();
        // Kept for the snapshot's SensorHint, which is shown when no package power is read.
        _sensorHint = SensorDriver.MissingReason;

        // Created before the library is opened, so drive and network readings still work if the
        // Computer setup below throws.
        _driveSampler = new DriveSampler();
        _networkSampler = new NetworkSampler();

        try
        {
            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsControllerEnabled = true,
                IsMotherboardEnabled = true,
                IsPsuEnabled = true,
                IsStorageEnabled = false,
                IsNetworkEnabled = false,
            };
            computer.Open();
            try
            {
                // Each node gets a first update up front; a failing node is logged and skipped,
                // and the rest still load.
                foreach (var hardware in computer.Hardware)
                {
                    try
                    {
                        hardware.Update();
                        foreach (var sub in hardware.SubHardware) sub.Update();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"Initial {hardware.HardwareType} update failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Initial hardware update failed: " + ex.Message);
            }

            // Assigned only after Open and the first updates; if anything above throws, _computer
            // stays null and snapshots use only the fallbacks.
            _computer = computer;
            _cpuNodes = computer.Hardware
                .Where(h => h.HardwareType == HardwareType.Cpu)
                .ToArray();
            _cpuHardware = _cpuNodes.FirstOrDefault();
            _ramHardware = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
            // The order set by SensorCatalog.GpuRank is the order of GPUs in every snapshot.
            _gpuHardware = computer.Hardware
                .Where(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                .OrderBy(SensorCatalog.GpuRank)
                .ToArray();
            _board = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);
            Log.Info($"LibreHardwareMonitor ready: CPU={_cpuHardware is not null} RAM={_ramHardware is not null} GPUx{_gpuHardware.Count} board={_board is not null}");
            HardwareReport.Write(computer, _cpuHardware, _board, _gpuHardware);
        }
        catch (Exception ex)
        {
            Log.Error("LibreHardwareMonitor initialization failed — hardware widgets will show fallback states", ex);
        }

        StartupTrace.Mark($"LHM hardware init finished ({sw.ElapsedMilliseconds} ms)");
    }

    private void OnTick(object? _)
    {
        if (!_running || _disposed || !_initTask.IsCompleted) return;
        // Returns at once if another tick is still running, so a slow sample skips ticks instead
        // of piling them up.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try { RunTick(); } finally { Volatile.Write(ref _ticking, 0); }
    }

    private void RunTick()
    {
        if (!_firstTickTraced) { _firstTickTraced = true; StartupTrace.Mark("sampler first tick began"); }
        _watch.Restart();

        MetricsSnapshot snapshot;
        // On failure, the previous snapshot stays in Latest and no event fires.
        try { snapshot = BuildSnapshot(); }
        catch (Exception ex) { Log.Error("Snapshot build failed", ex); return; }

        lock (_gate) _latest = snapshot;

        var elapsed = _watch.ElapsedMilliseconds;
        if (elapsed > 1500) Log.Warn($"Sampling took {elapsed} ms (slow machine or busy sensor)");

        if (!_firstSnapshotTraced) { _firstSnapshotTraced = true; StartupTrace.Mark("first snapshot built"); }

        try
        {
            // Subscribers run on the tick's thread; one that throws is logged and does not stop
            // later ticks.
            SnapshotReady?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            Log.Error("Snapshot subscriber threw", ex);
        }
    }

    /// <summary>
    /// Deduplicates repeated identical warnings: logs the first occurrence immediately,
    /// then accumulates a repeat count and logs a summary after 5 minutes or on a new message.
    /// </summary>
    private void LogHardwareWarning(string message)
    {
        // For example, message A is logged. A again after one minute only counts a repeat. A after
        // six minutes logs "repeated 2 times" and restarts the window. A new message B first
        // flushes any pending count for A, then logs B.
        var isDuplicate = string.Equals(message, _lastHardwareWarning, StringComparison.Ordinal);

        if (isDuplicate)
        {
            _hardwareWarningRepeats++;
            if (Stopwatch.GetElapsedTime(_hardwareWarningTimestamp) < TimeSpan.FromMinutes(5))
                return;
        }

        if (_hardwareWarningRepeats > 0)
            Log.Warn($"Hardware read failed: {_lastHardwareWarning} (repeated {_hardwareWarningRepeats} times)");

        if (!isDuplicate)
            Log.Warn("Hardware read failed: " + message);

        _lastHardwareWarning = message;
        _hardwareWarningTimestamp = Stopwatch.GetTimestamp();
        _hardwareWarningRepeats = 0;
    }

    private MetricsSnapshot BuildSnapshot()
    {
        CpuReading? cpu = null; RamReading? ram = null;
        // Null when GPUs are excluded, which also skips reading them; the snapshot then gets an
        // empty list.
        var gpus = _options.IncludeGpu ? new List<GpuReading>() : null;
        List<SensorReading>? sensors = null;
        var computer = _computer;
        if (computer is not null && !_disposed)
        {
            try
            {
                foreach (var hardware in computer.Hardware)
                {
                    // Per-node update errors are swallowed, so one bad node does not block the
                    // reads below.
                    try { hardware.Update(); foreach (var sub in hardware.SubHardware) sub.Update(); } catch { }
                }
                if (_cpuHardware is not null)
                {
                    cpu = SensorCatalog.ReadCpu(_cpuHardware, _board);
                    // With several CPU nodes, temperature becomes the hottest node's value and
                    // power the sum over all nodes. Load fields are cleared so the fallback step
                    // below refills them from system-wide Windows counters. For example, 60 and 72
                    // °C with 80 and 95 W give 72 °C and 175 W. If no node reports power, the sum
                    // is 0 and the first node's value is kept.
                    if (cpu is not null && _cpuNodes.Length > 1)
                    {
                        var packages = _cpuNodes.Select(ReadCpuNode).Where(r => r is not null).Select(r => r!).ToList();
                        var temp = packages.Max(r => r.TemperatureC);
                        var power = packages.Sum(r => r.PackagePowerW ?? 0);
                        cpu = cpu with
                        {
                            TemperatureC = temp ?? cpu.TemperatureC,
                            PackagePowerW = power > 0 ? power : cpu.PackagePowerW,
                            PerCoreLoad = null,
                            Load = null,
                        };
                    }
                }
                if (_ramHardware is not null) ram = SensorCatalog.ReadRam(_ramHardware);
                sensors = SensorCatalog.ReadSensors(computer.Hardware, _amdPower);
                if (gpus is not null)
                    foreach (var gpu in _gpuHardware)
                    {
                        var reading = SensorCatalog.ReadGpu(gpu);
                        if (reading is not null) gpus.Add(reading);
                    }
            }
            catch (Exception ex) { LogHardwareWarning(ex.Message); }
        }

        // With no library reading, the whole CPU reading comes from Windows counters; otherwise
        // only missing load fields are filled in.
        if (cpu is null) cpu = _cpuFallback.ReadAll();
        else if (cpu is not null && (cpu.PerCoreLoad is null || cpu.PerCoreLoad.Count == 0 || cpu.Load is null))
            cpu = cpu with
            {
                PerCoreLoad = cpu.PerCoreLoad is { Count: > 0 } ? cpu.PerCoreLoad : _cpuFallback.ReadThreadLoads(),
                Load = cpu.Load ?? _cpuFallback.ReadTotalLoad(),
            };

        // A per-thread list whose length differs from the logical processor count is replaced only
        // when the fallback list matches that count exactly.
        if (cpu is not null && cpu.PerCoreLoad is { Count: > 0 } cpuThreadLoads && cpuThreadLoads.Count != Environment.ProcessorCount)
        {
            var fallbackThreads = _cpuFallback.ReadThreadLoads();
            if (fallbackThreads is { Count: > 0 } && fallbackThreads.Count == Environment.ProcessorCount)
                cpu = cpu with { PerCoreLoad = fallbackThreads };
        }

        // After this step, ApproximateTemperature is true only when the temperature came from the
        // fallback's thermal zones.
        if (cpu is not null && (cpu.ClockMhz is null || cpu.TemperatureC is null))
        {
            var clock = cpu.ClockMhz ?? _cpuFallback.ReadClockMhz();
            var temperature = cpu.TemperatureC is null ? _cpuFallback.ReadTemperatureC() : null;
            cpu = cpu with
            {
                ClockMhz = clock,
                TemperatureC = cpu.TemperatureC ?? temperature,
                ApproximateTemperature = cpu.TemperatureC is null && temperature is not null,
            };
        }
        // The system memory reading takes precedence; the library's RAM reading is used only when
        // that returns null.
        ram = SystemMemory.Read() ?? ram;
        var drives = _options.IncludeDrives ? (_driveSampler?.ReadAll() ?? new List<DriveReading>()) : new List<DriveReading>();
        var network = _options.IncludeNetwork ? (_networkSampler?.ReadAll() ?? new List<NetworkAdapterReading>()) : new List<NetworkAdapterReading>();

        return new MetricsSnapshot(
            Timestamp: DateTimeOffset.Now,
            Cpu: cpu,
            Ram: ram,
            Gpus: gpus ?? new List<GpuReading>(),
            Drives: drives,
            Adapters: network,
            Sensors: sensors ?? new List<SensorReading>(),
            SensorHint: cpu?.PackagePowerW is null && !_sensorsUnsupported ? _sensorHint : null);
    }

    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        Stop();

        var computer = _computer;
        var drives = _driveSampler;
        // Fields are cleared before teardown so later reads see null; the local copies are closed
        // below.
        _computer = null;
        _driveSampler = null;

        // Hand the blocking teardown to the thread pool and wait only briefly. The app is
        // exiting and process exit reclaims everything; blocking here is what could hang.
        Task.Run(() =>
        {
            try
            {
                // Waits up to 3 s for discovery, then rereads _computer, because initialization
                // may have stored it after the fields were cleared above.
                _initTask.Wait(TimeSpan.FromSeconds(3));
                computer ??= _computer;
                computer?.Close();
            }
            catch { }
            drives?.Dispose();
            _amdPower.Dispose();
            _cpuFallback.Dispose();
        }).Wait(TimeSpan.FromMilliseconds(1200));
    }

    /// <summary>
    /// Every CPU node is read against the same board node as the first CPU.
    /// </summary>
    private CpuReading? ReadCpuNode(IHardware node) => SensorCatalog.ReadCpu(node, _board);
}
