/*
 * Supplies CPU load, clock and temperature from Windows performance counters and the registry. It
 * is used when richer sensor data is missing. Two lazy setup paths build the counters on first
 * use: EnsureThreads for total and per-thread load, and EnsureInitialized for clock and thermal
 * zones. Each path is guarded by its own flag, so it runs at most once even if it fails. Readers
 * return null instead of throwing, and a clock or temperature read that throws turns off later
 * reads of that value. Dispose releases the counters created by either path.
 */
using System.Diagnostics;
using Microsoft.Win32;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;

namespace FenveVex.Monitoring.IO;

public sealed class CpuFallbackSampler : IDisposable
{
    private readonly List<PerformanceCounter> _threads = new();
    private readonly List<PerformanceCounter> _zones = new();
    private PerformanceCounter? _total;
    /// <summary>
    /// Set before setup is attempted, so a setup that fails is not retried on later calls.
    /// </summary>
    private bool _threadsInitialized;
    private PerformanceCounter? _frequency;
    private PerformanceCounter? _performance;
    /// <summary>
    /// Set once the clock counters fail to build or throw on a read; ReadClockMhz then returns null
    /// for the rest of the instance's life.
    /// </summary>
    private bool _clockUnavailable;
    /// <summary>
    /// Set when no thermal zone exists, the category can't be read, or a zone read throws;
    /// ReadTemperatureC then returns null from then on.
    /// </summary>
    private bool _tempUnavailable;
    private bool _initialized;

    /// <summary>
    /// Builds a CPU reading from Windows performance counters, the registry and ACPI thermal zones.
    /// Values that cannot be read are left null.
    /// </summary>
    public CpuReading? ReadAll()
    {
        var temp = ReadTemperatureC();
        // ApproximateTemperature is true whenever a temperature was found, since the value here
        // always comes from thermal zones.
        return new CpuReading(CpuName(), ReadTotalLoad(), ReadClockMhz(), temp, null, null, ReadThreadLoads(), ApproximateTemperature: temp.HasValue);
    }

    public static string CpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key?.GetValue("ProcessorNameString") is string name && !string.IsNullOrWhiteSpace(name)) return name.Trim();
        }
        catch { }
        // Returned when the key or value is missing or blank, or when the registry read throws.
        return "Processor";
    }

    public double? ReadTotalLoad()
    {
        EnsureThreads();
        // A throwing read yields null for this call only; unlike clock and temperature, later load
        // reads are still attempted.
        try { return _total is null ? null : Math.Clamp(_total.NextValue(), 0f, 100f); } catch { return null; }
    }

    public IReadOnlyList<double>? ReadThreadLoads()
    {
        EnsureThreads();
        if (_threads.Count == 0) return null;
        try { return _threads.Select(c => (double)Math.Clamp(c.NextValue(), 0f, 100f)).ToList(); } catch { return null; }
    }

    private void EnsureThreads()
    {
        if (_threadsInitialized) return;
        _threadsInitialized = true;
        try
        {
            _total = new PerformanceCounter("Processor Information", "% Processor Time", "_Total", true);
            // Rate counters return 0 on their first NextValue, so each counter is sampled once
            // here and the next real read then has a baseline.
            _total.NextValue();
            // Only instance names of the form "group,index" with two integers are kept, so
            // "_Total" and "0,_Total" are dropped. Numeric sorting puts "0,10" after "0,9", and
            // the take caps the list at the logical processor count.
            var instances = new PerformanceCounterCategory("Processor Information")
                .GetInstanceNames()
                .Select(name => (Name: name, Parts: name.Split(',')))
                .Where(x => x.Parts.Length == 2 && int.TryParse(x.Parts[0], out _) && int.TryParse(x.Parts[1], out _))
                .OrderBy(x => int.Parse(x.Parts[0])).ThenBy(x => int.Parse(x.Parts[1]))
                .Select(x => x.Name)
                .Take(Math.Max(1, Environment.ProcessorCount));
            foreach (var name in instances)
            {
                var counter = new PerformanceCounter("Processor Information", "% Processor Time", name, true);
                counter.NextValue();
                _threads.Add(counter);
            }
        }
        catch (Exception ex)
        {
            // Any counters added before the failure stay in the list and are still read.
            Log.Debug("Per-thread CPU counters unavailable: " + ex.Message);
        }
    }

    public double? ReadClockMhz()
    {
        EnsureInitialized();
        if (_clockUnavailable || _frequency is null || _performance is null) return null;
        try
        {
            var frequency = _frequency.NextValue();
            var performance = _performance.NextValue();
            // Frequency is scaled by percent performance, so 3000 MHz at 120 % gives 3600 MHz; a
            // result of 100 MHz or less counts as no reading.
            var mhz = frequency * performance / 100.0;
            return mhz > 100 ? mhz : null;
        }
        catch { _clockUnavailable = true; return null; }
    }

    public double? ReadTemperatureC()
    {
        EnsureInitialized();
        if (_tempUnavailable || _zones.Count == 0) return null;
        try
        {
            // Starting at MinValue makes the hottest zone win; with no successful read it fails
            // the range check below.
            var max = double.MinValue;
            foreach (var zone in _zones)
            {
                var raw = zone.NextValue();
                // High precision counters are divided by ten before the Kelvin conversion: raw
                // 3232 gives 323.2 K, which is 50.05 °C.
                var kelvin = zone.CounterName.StartsWith("High", StringComparison.OrdinalIgnoreCase) ? raw / 10.0 : raw;
                max = Math.Max(max, kelvin - 273.15);
            }
            // Results outside 15–115 °C are returned as null.
            return max > 15 && max < 115 ? max : null;
        }
        catch { _tempUnavailable = true; return null; }
    }

    private void EnsureInitialized()
    {
        if (_initialized) return;
        _initialized = true;
        try
        {
            _frequency = new PerformanceCounter("Processor Information", "Processor Frequency", "_Total", true);
            _performance = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", true);
            _frequency.NextValue(); _performance.NextValue();
        }
        catch (Exception ex)
        {
            _clockUnavailable = true;
            Log.Debug("CPU clock counters unavailable: " + ex.Message);
        }
        try
        {
            var category = new PerformanceCounterCategory("Thermal Zone Information");
            foreach (var instance in category.GetInstanceNames())
            {
                // The same counter name is used for every zone, and the high precision counter is
                // preferred when the category has it.
                var counterName = category.CounterExists("High Precision Temperature") ? "High Precision Temperature" : "Temperature";
                _zones.Add(new PerformanceCounter("Thermal Zone Information", counterName, instance, true));
            }
            _tempUnavailable = _zones.Count == 0;
        }
        catch (Exception ex)
        {
            _tempUnavailable = true;
            Log.Debug("ACPI thermal zones unavailable: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _total?.Dispose();
        foreach (var counter in _threads) counter.Dispose();
        _threads.Clear();
        _frequency?.Dispose();
        _performance?.Dispose();
        foreach (var zone in _zones) zone.Dispose();
        _zones.Clear();
    }
}
