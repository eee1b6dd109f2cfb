/*
 * Read-only view of a metrics session: the latest snapshot, an event for each new snapshot, the
 * run state and the poll interval.
 */
using FenveVex.Core.Models;

namespace FenveVex.SDK.Session;

public interface ISessionContext
{
    MetricsSnapshot Latest { get; }

    event Action<MetricsSnapshot> SnapshotReceived;

    bool IsRunning { get; }

    TimeSpan PollInterval { get; }
}
