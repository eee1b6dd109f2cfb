namespace FenveVex.Core.Models;

/// <summary>A snapshot of one drive: capacity plus current read/write throughput.</summary>
public sealed record DriveReading(
    string Name,
    double TotalBytes,
    double UsedBytes,
    double FreeBytes,
    double ReadBytesPerSec,
    double WriteBytesPerSec)
{
    /// <summary>
    /// Zero total reports 0 instead of NaN; e.g. 250 of 1000 bytes gives 25.
    /// </summary>
    public double UsedPercent => TotalBytes > 0 ? UsedBytes / TotalBytes * 100.0 : 0;
}
