/*
 * Runs the real MetricsService on this machine and checks what it publishes. A started service
 * must send snapshots whose first drive and whose adapter names agree with the platform's drive
 * list and with NetworkSampler. Stop must halt publishing, switched-off sensor groups must leave
 * empty lists, and requested poll intervals are clamped. Snapshots arrive through the
 * SnapshotReady event, which may run on another thread, so the collected list is always read and
 * written under a lock.
 */
using FenveVex.Core.Models;
using FenveVex.Monitoring;
using FenveVex.Monitoring.IO;
using Xunit;

namespace FenveVex.Tests.Monitoring;

public sealed class MetricsServiceTests
{
    [Fact]
    public async Task StartedServicePublishesSnapshotsWithThisMachinesDrivesAndAdapters()
    {
        using var service = new MetricsService(new MetricsOptions { PollIntervalMs = 200 });
        var snapshots = new List<MetricsSnapshot>();
        var second = new TaskCompletionSource();
        // The task completes on the second snapshot, so the checks below run after at least two
        // polls.
        service.SnapshotReady += s => { lock (snapshots) { snapshots.Add(s); if (snapshots.Count == 2) second.TrySetResult(); } };

        service.Start();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var snapshot = service.Latest;
        Assert.NotNull(snapshot.Cpu);
        // The snapshot's first drive is matched by name to the platform's drives, and its total
        // size must agree to the byte.
        var root = DriveInfo.GetDrives().First(d => d.Name == snapshot.Drives[0].Name);
        Assert.Equal(root.TotalSize, snapshot.Drives[0].TotalBytes);
        Assert.Equal(
            new NetworkSampler().ReadAll().Select(a => a.Name).OrderBy(n => n),
            snapshot.Adapters.Select(a => a.Name).OrderBy(n => n));

        service.Stop();
        Assert.False(service.IsRunning);
        await Task.Delay(600); // a tick that was already sampling when Stop ran may still publish
        // Takes a count after the first grace delay and compares it after a second one; an
        // unchanged count shows no tick is still publishing.
        int count;
        lock (snapshots) count = snapshots.Count;
        await Task.Delay(600);
        lock (snapshots) Assert.Equal(count, snapshots.Count);
    }

    [Fact]
    public void SensorGroupsSwitchedOffLeaveTheirListsEmpty()
    {
        using var service = new MetricsService(new MetricsOptions { PollIntervalMs = 200, IncludeDrives = false, IncludeNetwork = false });
        var ready = new TaskCompletionSource<MetricsSnapshot>();
        service.SnapshotReady += s => ready.TrySetResult(s);
        service.Start();
        // Blocks until the first snapshot arrives; both lists must be empty, and Assert.Empty also
        // fails on null.
        var snapshot = ready.Task.WaitAsync(TimeSpan.FromSeconds(20)).Result;
        Assert.Empty(snapshot.Drives);
        Assert.Empty(snapshot.Adapters);
    }

    [Theory]
    [InlineData(50, 200)]
    [InlineData(1500, 1500)]
    [InlineData(100_000, 60_000)]
    public void PollIntervalIsClamped(int requested, int expectedMs)
    {
        using var service = new MetricsService(new MetricsOptions());
        service.ChangePollInterval(requested);
        Assert.Equal(TimeSpan.FromMilliseconds(expectedMs), service.PollInterval);
    }
}
