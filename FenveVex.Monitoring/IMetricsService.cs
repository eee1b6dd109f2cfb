using FenveVex.Core.Models;

namespace FenveVex.Monitoring;

/// <summary>
/// Abstracts the hardware-monitoring service so the UI layer depends only on this contract.
/// </summary>
public interface IMetricsService : IDisposable
{
    /// <summary>Raised after each successful poll cycle.</summary>
    event Action<MetricsSnapshot> SnapshotReady;

    /// <summary>Most recent snapshot, or <c>null</c> if no poll has completed yet.</summary>
    MetricsSnapshot? Latest { get; }

    /// <summary>
    /// True between Start and Stop; the UI can check it before calling Start again.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Current poll interval.</summary>
    TimeSpan PollInterval { get; }

    void Start();
    void Stop();
    /// <summary>
    /// Takes milliseconds as an int, while PollInterval reports the value back as a TimeSpan.
    /// </summary>
    void ChangePollInterval(int milliseconds);
}
