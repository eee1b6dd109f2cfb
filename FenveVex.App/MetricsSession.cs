/*
 * Adapts the metrics service to the session interface by forwarding every member to it, holding no
 * state of its own beyond the service reference.
 */
using FenveVex.Core.Models;
using FenveVex.Monitoring;
using FenveVex.SDK.Session;

namespace FenveVex.App;

/// <summary>The session the sidebar, widget windows and widgets see: the metrics service's snapshots.</summary>
public sealed class MetricsSession : ISessionContext
{
    private readonly IMetricsService _metrics;

    public MetricsSession(IMetricsService metrics) => _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));

    /// <summary>
    /// Before the service has a snapshot its Latest is null, and callers get the empty snapshot
    /// instead.
    /// </summary>
    public MetricsSnapshot Latest => _metrics.Latest ?? MetricsSnapshot.Empty;

    /// <summary>
    /// Handlers are attached straight to the service's SnapshotReady event, so they run on whatever
    /// thread raises it.
    /// </summary>
    public event Action<MetricsSnapshot> SnapshotReceived
    {
        add => _metrics.SnapshotReady += value;
        remove => _metrics.SnapshotReady -= value;
    }

    public bool IsRunning => _metrics.IsRunning;

    public TimeSpan PollInterval => _metrics.PollInterval;
}
