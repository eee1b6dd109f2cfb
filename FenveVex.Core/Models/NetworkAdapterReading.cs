namespace FenveVex.Core.Models;

/// <summary>A snapshot of one network adapter: current download/upload throughput and its
/// IPv4 address.</summary>
public sealed record NetworkAdapterReading(string Name, double DownBytesPerSec, double UpBytesPerSec, string? IpV4, bool IsUp);
