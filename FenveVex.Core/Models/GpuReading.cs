using System;

namespace FenveVex.Core.Models;

/// <summary>
/// A snapshot of GPU metrics. Each value is nullable — not every GPU exposes
/// every metric, and the UI should render "—" for missing ones rather than showing a misleading 0.
/// </summary>
/// <param name="Name">GPU name.</param>
/// <param name="CoreLoad">GPU core load, 0–100 percent.</param>
/// <param name="VramLoad">Dedicated memory usage, 0–100 percent.</param>
/// <param name="CoreClockMhz">Graphics clock, megahertz.</param>
/// <param name="VramClockMhz">Memory clock, megahertz.</param>
/// <param name="TemperatureC">GPU temperature, degrees Celsius.</param>
/// <param name="Voltage">Core voltage.</param>
/// <param name="FanPercent">Fan speed, 0–100 percent.</param>
/// <param name="VramUsedBytes">Absolute VRAM in use, in bytes.</param>
/// <param name="VramTotalBytes">Absolute VRAM capacity, in bytes.</param>
public sealed record GpuReading(
    string Name,
    double? CoreLoad,
    double? VramLoad,
    double? CoreClockMhz,
    double? VramClockMhz,
    double? TemperatureC,
    double? Voltage,
    double? FanPercent,
    double? VramUsedBytes = null,
    double? VramTotalBytes = null)
{
    /// <summary>
    /// VRAM usage as a load-gauge percentage (0–100), using the same shape as <see cref="VramLoad"/>:
    /// the absolute <see cref="VramUsedBytes"/>/<see cref="VramTotalBytes"/> ratio is the primary
    /// source, falling back to <see cref="VramLoad"/> when the used or total bytes aren't available.
    /// </summary>
    public double? VramPercent =>
        VramTotalBytes is > 0 && VramUsedBytes is { } used ? used / VramTotalBytes.Value * 100.0 : VramLoad;
}
