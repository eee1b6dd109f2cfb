namespace FenveVex.Core.Models;

/// <summary>Everything one poll of the metrics service captured.</summary>
public sealed record MetricsSnapshot(
    DateTimeOffset Timestamp,
    CpuReading? Cpu,
    RamReading? Ram,
    IReadOnlyList<GpuReading> Gpus,
    IReadOnlyList<DriveReading> Drives,
    IReadOnlyList<NetworkAdapterReading> Adapters,
    IReadOnlyList<SensorReading> Sensors,
    // Why CPU sensors are unavailable (driver missing), or null.
    string? SensorHint)
{
    /// <summary>The value before the first poll: no readings.</summary>
    public static MetricsSnapshot Empty { get; } = new(DateTimeOffset.MinValue, null, null, [], [], [], [], null);
}
