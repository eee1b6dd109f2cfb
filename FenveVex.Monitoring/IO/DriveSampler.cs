using System.Diagnostics;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;

namespace FenveVex.Monitoring.IO;

/// <summary>
/// Capacity of each ready fixed or removable drive, plus its read/write rate from the LogicalDisk
/// performance counters. Rates read as 0 where the counters are unavailable; nothing here throws.
/// </summary>
public sealed class DriveSampler : IDisposable
{
    private readonly Dictionary<string, (PerformanceCounter Read, PerformanceCounter Write)?> _counters = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _countersUnavailable = !OperatingSystem.IsWindows();

    public List<DriveReading> ReadAll()
    {
        var result = new List<DriveReading>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady) continue;
                    var total = (double)drive.TotalSize;
                    var free = (double)drive.AvailableFreeSpace;
                    if (total <= 0) continue;
                    var (read, write) = ReadRates(drive.Name);
                    result.Add(new DriveReading(drive.Name, total, total - free, free, read, write));
                }
                catch { }
            }
        }
        catch (Exception ex) { Log.Debug("Drive enumeration failed: " + ex.Message); }
        return result;
    }

    private (double Read, double Write) ReadRates(string driveName)
    {
        if (_countersUnavailable) return (0, 0);
        try
        {
            if (!_counters.TryGetValue(driveName, out var pair))
            {
                // "C:\" is the LogicalDisk instance "C:". A drive without counters is not asked again.
                _counters[driveName] = null;
                var instance = driveName.TrimEnd('\\');
                pair = (new PerformanceCounter("LogicalDisk", "Disk Read Bytes/sec", instance, true),
                        new PerformanceCounter("LogicalDisk", "Disk Write Bytes/sec", instance, true));
                _counters[driveName] = pair;
            }
            return pair is { } p ? (Math.Max(0, p.Read.NextValue()), Math.Max(0, p.Write.NextValue())) : (0, 0);
        }
        catch (Exception ex)
        {
            Log.Debug($"Drive I/O counters unavailable for {driveName}: {ex.Message}");
            return (0, 0);
        }
    }

    public void Dispose()
    {
        foreach (var pair in _counters.Values)
        {
            pair?.Read.Dispose();
            pair?.Write.Dispose();
        }
        _counters.Clear();
    }
}
