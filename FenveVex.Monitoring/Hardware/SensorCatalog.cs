/*
 * Turns LibreHardwareMonitor hardware and sensors into the app's CPU, RAM and GPU reading records
 * and into a flat list of temperature, fan and power readings. Each reader picks sensors by type,
 * name substring and index, in a fixed order of fallbacks, and passes values through Value, so
 * NaN, infinite or missing values become null. The readers catch their own exceptions: the
 * single-device readers return null, and ReadSensors returns whatever it had collected.
 * ReadSensors groups readings by device and, for AMD GPUs, merges in AmdPowerTelemetry values,
 * which replace or relabel the library's package power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using FenveVex.Core.Models;

namespace FenveVex.Monitoring.Hardware;

public static class SensorCatalog
{
    /// <summary>
    /// Case-insensitive; keeps summary load sensors such as "Core Max" out of the per-core list
    /// even if their name carries a "#n".
    /// </summary>
    private static bool IsAggregate(string name) =>
        name.Contains("Max", System.StringComparison.OrdinalIgnoreCase)
        || name.Contains("Total", System.StringComparison.OrdinalIgnoreCase)
        || name.Contains("Average", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Boards publish "…Distance to TjMax" headroom values as temperatures; they count down to 0 at the
    /// thermal limit and are not readings. So exclude Distance and require a physically plausible live reading.
    /// </summary>
    private static bool IsRealTemperature(ISensor s) =>
        s.SensorType == SensorType.Temperature
        && !s.Name.Contains("Distance", System.StringComparison.OrdinalIgnoreCase)
        && Value(s) is > 0 and < 150;

    /// <summary>
    /// A null sensor, a null value, NaN and infinity all yield null, so callers can treat null as
    /// the single "no reading" case.
    /// </summary>
    public static double? Value(ISensor? sensor) => sensor?.Value is { } v && !float.IsNaN(v) && !float.IsInfinity(v) ? v : null;

    /// <summary>
    /// Each field falls back through several sensors, with board sensors last; any exception makes
    /// the whole reading null rather than partial.
    /// </summary>
    public static CpuReading? ReadCpu(IHardware cpu, IHardware? board)
    {
        try
        {
            var sensors = cpu.Sensors;
            var name = cpu.Name;
            // Prefers a Load sensor whose name contains "Total", then the Load sensor at index 0;
            // either may still give a null value.
            var totalLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Contains("Total", System.StringComparison.OrdinalIgnoreCase))
                        ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Index == 0);
            var load = Value(totalLoad);
            // Per-core loads are Load sensors with "#digits" in the name, ordered by Index.
            // Unreadable values are dropped before the cap, so the list never holds more entries
            // than ProcessorCount.
            var cores = sensors
                .Where(s => s.SensorType == SensorType.Load && PerCoreRegex.IsMatch(s.Name) && !IsAggregate(s.Name))
                .OrderBy(s => s.Index)
                .Select(Value)
                .Where(v => v.HasValue)
                .Select(v => v!.Value)
                .Take(System.Environment.ProcessorCount)
                .ToList();

            // Package/die names are ranked first; otherwise any real CPU temperature, then the board's CPU sensor.
            var temperature = new[] { "CPU Package", "Package", "Core (Tctl/Tdie)", "Tdie", "Tctl", "CCDs Max", "CCD1", "Core Max", "Core Average" }
                .Select(key => sensors.FirstOrDefault(s => IsRealTemperature(s) && s.Name.Contains(key, System.StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(s => s is not null)
                ?? sensors.FirstOrDefault(IsRealTemperature)
                ?? BoardSensors(board).FirstOrDefault(s => IsRealTemperature(s) && s.Name.Contains("CPU", System.StringComparison.OrdinalIgnoreCase));

            // Sorting by the captured number puts "Core #10" after "Core #2", which a text sort
            // would not. A digit run too large for int makes int.Parse throw, and the catch then
            // returns null for the whole reading.
            var clockSensors = sensors
                .Where(s => s.SensorType == SensorType.Clock)
                .Select(s => new { Match = CoreClockRegex.Match(s.Name), Sensor = s })
                .Where(x => x.Match.Success)
                .OrderBy(x => int.Parse(x.Match.Groups[2].Value))
                .ToList();
            var coreClocks = clockSensors
                .Select(x => Value(x.Sensor))
                .Where(v => v.HasValue)
                .Select(v => v!.Value)
                .ToList();
            // Mean of the readable core clocks, e.g. 4200 and 4400 give 4300; null when none could
            // be read.
            var avgMhz = coreClocks.Count == 0 ? (double?)null : coreClocks.Average();

            // Board voltages are not checked for a positive value here, but Positive in the return
            // discards zero or negative ones.
            var voltage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Voltage && s.Name.Contains("Core", System.StringComparison.OrdinalIgnoreCase) && Value(s) is > 0)
                ?? sensors.FirstOrDefault(s => s.SensorType == SensorType.Voltage && Value(s) is > 0)
                ?? BoardSensors(board).FirstOrDefault(s => s.SensorType == SensorType.Voltage && s.Name.Contains("CPU", System.StringComparison.OrdinalIgnoreCase));

            // Board sensors are searched before the CPU's own, and only spinning fans named after
            // the CPU or a pump qualify.
            var fan = BoardSensors(board).Concat(sensors).FirstOrDefault(s => s.SensorType == SensorType.Fan && Value(s) is > 0
                && (s.Name.Contains("CPU", System.StringComparison.OrdinalIgnoreCase) || s.Name.Contains("Pump", System.StringComparison.OrdinalIgnoreCase)));

            var currentPackage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power && s.Name.Contains("Package", System.StringComparison.OrdinalIgnoreCase));
            var packagePower = Value(currentPackage);

            // Positive nulls out zero and negative temperature, voltage, fan and power values,
            // while load and average clock pass through unchanged. Empty per-core lists become
            // null.
            return new CpuReading(name, load, avgMhz, Positive(Value(temperature)), Positive(Value(voltage)), Positive(Value(fan)),
                cores.Count > 0 ? cores : null, coreClocks.Count > 0 ? coreClocks : null, Positive(packagePower), false);
        }
        catch
        {
            return null;
        }

        double? Positive(double? v) => v is > 0 ? v : null;
    }

    /// <summary>
    /// Includes only one level of sub-hardware. A null board yields an empty sequence, so the board
    /// fallbacks in ReadCpu find nothing.
    /// </summary>
    private static IEnumerable<ISensor> BoardSensors(IHardware? board) => board is null ? [] : board.Sensors.Concat(board.SubHardware.SelectMany(h => h.Sensors));

    /// <summary>
    /// Reads the Data sensors at fixed indices 0–3 as used, available, virtual used and virtual
    /// available, in GiB.
    /// </summary>
    public static RamReading? ReadRam(IHardware memory)
    {
        try
        {
            var allMemory = memory.Sensors;
            var load = Value(allMemory.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Index == 0));
            // 2^30, so 8 GiB used becomes 8589934592 bytes; a null value stays null through the
            // multiplication.
            var bytesPerGiB = 1073741824d;
            var used = Value(allMemory.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Index == 0)) * bytesPerGiB;
            var available = Value(allMemory.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Index == 1)) * bytesPerGiB;
            var virtualUsed = Value(allMemory.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Index == 2)) * bytesPerGiB;
            var virtualAvailable = Value(allMemory.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Index == 3)) * bytesPerGiB;
            // A missing half counts as 0, and the total is null only when both halves are missing:
            // used 12 and available 4 give 16 GiB in bytes.
            var total = used is null && available is null ? (double?)null : (used ?? 0) + (available ?? 0);
            var virtualTotal = virtualUsed is null && virtualAvailable is null ? (double?)null : (virtualUsed ?? 0) + (virtualAvailable ?? 0);
            return new RamReading(used, total, load, available, virtualUsed, virtualTotal);
        }
        catch { return null; }
    }

    public static GpuReading? ReadGpu(IHardware gpu)
    {
        try
        {
            var allSensors = gpu.Sensors;
            var load = Value(allSensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                ?? allSensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Index == 0));
            var coreClock = Value(allSensors.FirstOrDefault(s => s.SensorType == SensorType.Clock && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase)));
            var memoryClock = Value(allSensors.FirstOrDefault(s => s.SensorType == SensorType.Clock && s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase)));
            // Tries the three name prefixes in order. When none has a positive total, default
            // leaves both sensors null.
            var (memory, memoryTotal) = MemoryPair(allSensors, "GPU Memory")
                ?? MemoryPair(allSensors, "D3D Dedicated Memory")
                ?? MemoryPair(allSensors, "D3D Shared Memory")
                ?? default;
            // Used over total as a percentage, e.g. 3072 / 8192 × 100 = 37.5. Without a positive
            // total and a readable used value, it falls back to a Load sensor named exactly "GPU
            // Memory".
            var memoryLoad = Value(memoryTotal) is > 0 and var totalMb && Value(memory) is { } usedMb
                ? usedMb / totalMb * 100
                : Value(allSensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Equals("GPU Memory", StringComparison.OrdinalIgnoreCase)));
            var temperature = Value(allSensors.FirstOrDefault(s => IsRealTemperature(s) && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                ?? allSensors.FirstOrDefault(IsRealTemperature));
            var voltage = Value(allSensors.FirstOrDefault(s => s.SensorType == SensorType.Voltage && s.Index == 0));
            // Reads the lowest-index Control sensor, with no positivity filter, so 0 is kept.
            var fanControl = Value(allSensors.Where(s => s.SensorType == SensorType.Control).OrderBy(s => s.Index).FirstOrDefault());
            var name = gpu.Name;
            // Memory values are scaled by 1024 × 1024, so 8192 becomes 8589934592.
            return new GpuReading(name, load, memoryLoad, coreClock, memoryClock, temperature, voltage, fanControl,
                    Value(memory) * 1024 * 1024, Value(memoryTotal) * 1024 * 1024);
        }
        catch { return null; }
    }

    /// <summary>
    /// Requires exact "&lt;prefix&gt; Used" and "&lt;prefix&gt; Total" names. It returns a pair
    /// only when the used sensor exists and the total is positive; the used value itself may still
    /// be null.
    /// </summary>
    private static (ISensor Used, ISensor Total)? MemoryPair(ISensor[] sensors, string prefix)
    {
        var used = sensors.FirstOrDefault(s => s.SensorType is SensorType.Data or SensorType.SmallData && s.Name.Equals($"{prefix} Used", StringComparison.OrdinalIgnoreCase));
        var total = sensors.FirstOrDefault(s => s.SensorType is SensorType.Data or SensorType.SmallData && s.Name.Equals($"{prefix} Total", StringComparison.OrdinalIgnoreCase));
        return used is not null && Value(total) is > 0 ? (used, total!) : null;
    }

    /// <summary>
    /// Scores 0 for NVIDIA and non-integrated AMD, 1 for names matching the Arc pattern (e.g.
    /// "Intel(R) Arc(TM) A770"), 2 for integrated AMD, and 3 for anything else, including other
    /// Intel GPUs.
    /// </summary>
    public static int GpuRank(IHardware gpu)
    {
        var name = gpu.Name ?? string.Empty;
        return gpu.HardwareType switch
        {
            HardwareType.GpuNvidia => 0,
            HardwareType.GpuAmd when IsIntegratedAmd(name) => 2,
            HardwareType.GpuAmd => 0,
            HardwareType.GpuIntel when Regex.IsMatch(name, @"Arc(\(TM\))?\s*(Pro\s*)?[AB]\d{2,3}", RegexOptions.IgnoreCase) => 1,
            _ => 3
        };
    }

    /// <summary>
    /// "AMD Radeon(TM) Graphics" counts as integrated. Any "Graphics" name that also contains RX,
    /// Pro, Vega 56/64 or Radeon VII does not.
    /// </summary>
    private static bool IsIntegratedAmd(string name) =>
        name.Contains("Graphics", System.StringComparison.OrdinalIgnoreCase) &&
        !Regex.IsMatch(name, @"\bRX\b|\bPro\b|Vega\s*(56|64)|Radeon\s*VII", RegexOptions.IgnoreCase);

    public static List<SensorReading> ReadSensors(IEnumerable<IHardware> hardware, AmdPowerTelemetry? amdPower = null)
    {
        var result = new List<SensorReading>();
        try
        {
            // OrderBy is stable, so devices of equal rank keep their input order.
            foreach (var h in hardware.OrderBy(Rank))
            {
                AddSensors(result, h, GroupName(h));

                if (h.HardwareType == HardwareType.GpuAmd)
                {
                    // Matches the group AddSensors gives GPU power sensors, so the loop below
                    // finds this GPU's package entry.
                    var gpuGroup = "GPU · " + h.Name;
                    IReadOnlyList<SensorReading> powerReadings = amdPower?.Read(h) ?? Array.Empty<SensorReading>();
                    var hasAsicPower = powerReadings.Any(s => s.Name == "ASIC / chip power");
                    // A separate chip or board power reading replaces the library's package value;
                    // without one, the package value stays but is labelled as unverified.
                    for (var i = result.Count - 1; i >= 0; i--)
                    {
                        // Walks backwards so RemoveAt does not shift entries not yet visited.
                        var existing = result[i];
                        if (existing.Group == gpuGroup && existing.Kind == "power" && existing.Name == "GPU Package")
                        {
                            if (hasAsicPower || powerReadings.Any(s => s.Name == "Total board power"))
                                result.RemoveAt(i);
                            else
                                result[i] = existing with { Name = "Package power (scope unverified)" };
                        }
                    }

                    // Telemetry readings follow the library's readings for this GPU.
                    result.AddRange(powerReadings);
                }

                // Sub-hardware readings use the parent's group name. For AMD GPUs they are added
                // after the package adjustment, so it does not touch them.
                foreach (var sub in h.SubHardware)
                    AddSensors(result, sub, GroupName(h));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Keeps only temperature, fan and power sensors with a readable value. Temperatures must pass
    /// IsRealTemperature and fans must be above 0.
    /// </summary>
    private static void AddSensors(List<SensorReading> result, IHardware hardware, string group)
    {
        foreach (var s in hardware.Sensors)
        {
            var kind = s.SensorType switch
            {
                SensorType.Temperature => "temperature",
                SensorType.Fan => "fan",
                SensorType.Power => "power",
                _ => null
            };
            if (kind is null || Value(s) is not { } v) continue;
            // Stopped fans report 0 RPM, which only means "not spinning".
            if (kind == "temperature" && !IsRealTemperature(s)) continue;
            if (kind == "fan" && v <= 0) continue;

            // Power from any GPU type goes into a per-device "GPU · name" group; temperatures and
            // fans stay in the caller's group.
            var isGpuPower = kind == "power"
                && hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;
            var sensorGroup = isGpuPower ? "GPU · " + hardware.Name : group;
            result.Add(new SensorReading(sensorGroup, s.Name, kind, v));
        }
    }

    private static int Rank(IHardware h) => h.HardwareType switch
    {
        HardwareType.Cpu => 0,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => 1,
        HardwareType.Motherboard => 2,
        _ => 3
    };

    /// <summary>
    /// PSUs get a per-device group. Unlisted hardware types fall back to the enum name.
    /// </summary>
    private static string GroupName(IHardware h) => h.HardwareType switch
    {
        HardwareType.Cpu => "CPU",
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "GPU",
        HardwareType.Motherboard => "Board",
        HardwareType.Memory => "Memory",
        HardwareType.Psu => "PSU · " + h.Name,
        _ => h.HardwareType.ToString()
    };

    /// <summary>
    /// Needs "CPU" or "Core" before a trailing "#number"; group 2 is that number, e.g. 12 for "Core
    /// #12".
    /// </summary>
    private static readonly Regex CoreClockRegex = new(@"^.*(CPU|Core).*#(\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "#" followed by digits anywhere in the name.
    /// </summary>
    private static readonly Regex PerCoreRegex = new(@"#\d+", RegexOptions.Compiled);
}
