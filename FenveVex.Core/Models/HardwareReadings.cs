namespace FenveVex.Core.Models;

/// <summary>CPU package telemetry. All values optional; nullable fields mean "unknown".</summary>
public sealed record CpuReading(
    string Name,
    double? Load,
    double? ClockMhz,
    double? TemperatureC,
    double? Voltage,
    double? FanRpm,
    IReadOnlyList<double>? PerCoreLoad,
    IReadOnlyList<double>? PerCoreClockMhz = null,
    // CPU package power, in watts. Null when the chip doesn't expose a package
    // power sensor.
    double? PackagePowerW = null,
    bool ApproximateTemperature = false);

/// <summary>System RAM utilisation. Null when the source can't compute it.</summary>
public sealed record RamReading(
    double? UsedBytes, double? TotalBytes, double? Load, double? FreeBytes,
    // Commit charge — physical RAM + pagefile. Null when the source can't report it.
    double? VirtualUsedBytes = null, double? VirtualTotalBytes = null)
{
    /// <summary>
    /// Derived values are ignored by JSON, so only the raw byte fields are serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? VirtualPercent =>
        VirtualTotalBytes is > 0 ? VirtualUsedBytes.GetValueOrDefault() / VirtualTotalBytes.Value * 100.0 : null;

    /// <summary>Convenience: used / total as 0..100, or null when unknown.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? UsedPercent => TotalBytes is > 0 ? UsedBytes.GetValueOrDefault() / TotalBytes.Value * 100.0 : null;
}
