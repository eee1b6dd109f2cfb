using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.SDK.Session;

namespace FenveVex.Tests;

/// <summary>A session the test publishes snapshots on, as the metrics service does.</summary>
public sealed class TestSession : ISessionContext
{
    public MetricsSnapshot Latest { get; private set; } = MetricsSnapshot.Empty;
    public event Action<MetricsSnapshot>? SnapshotReceived;
    public bool IsRunning => true;
    public TimeSpan PollInterval => TimeSpan.FromSeconds(1);

    public void Publish(MetricsSnapshot snapshot)
    {
        Latest = snapshot;
        SnapshotReceived?.Invoke(snapshot);
    }
}

/// <summary>Runs UI work at once, as the marshaller does when called on the UI thread.</summary>
public sealed class ImmediateMarshaller : IThreadMarshaller
{
    public bool IsOnUiThread => true;
    public void RunOnUiThread(Action action) => action();
}
