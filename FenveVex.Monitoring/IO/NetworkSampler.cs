using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;

namespace FenveVex.Monitoring.IO;

/// <summary>
/// One reading per network adapter (disconnected ones included, loopback left out): its rates from
/// the change in the adapter's byte counts since the last read, and its IPv4 address. Never throws.
/// </summary>
public sealed class NetworkSampler
{
    private readonly Dictionary<string, (long Received, long Sent, long Timestamp)> _previous = new();

    public List<NetworkAdapterReading> ReadAll()
    {
        var result = new List<NetworkAdapterReading>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var stats = adapter.GetIPStatistics();
                    var now = Stopwatch.GetTimestamp();
                    double down = 0, up = 0;
                    // The first read of an adapter only records its counts; rates start on the next.
                    if (_previous.TryGetValue(adapter.Id, out var last))
                    {
                        var seconds = Stopwatch.GetElapsedTime(last.Timestamp, now).TotalSeconds;
                        if (seconds > 0)
                        {
                            down = Math.Max(0, stats.BytesReceived - last.Received) / seconds;
                            up = Math.Max(0, stats.BytesSent - last.Sent) / seconds;
                        }
                    }
                    _previous[adapter.Id] = (stats.BytesReceived, stats.BytesSent, now);
                    var ip = adapter.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                    result.Add(new NetworkAdapterReading(adapter.Name, down, up, ip, adapter.OperationalStatus == OperationalStatus.Up));
                }
                catch { }
            }
        }
        catch (Exception ex) { Log.Debug("Network adapters unavailable: " + ex.Message); }
        return result;
    }
}
