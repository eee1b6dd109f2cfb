/*
 * Checks how WidgetViewModel delivers session snapshots. After Activate, each published snapshot
 * goes through the marshaller and reaches Update only when the queued action runs. A second
 * Activate adds no extra subscription, an exception thrown by Update does not stop later
 * snapshots, and Deactivate ends delivery. QueueMarshaller holds actions until Drain, so the test
 * decides when UI work happens.
 */
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.SDK.Widgets;
using Xunit;

namespace FenveVex.Tests.SDK;

public sealed class WidgetViewModelTests
{
    private sealed class QueueMarshaller : IThreadMarshaller
    {
        public readonly Queue<Action> Pending = new();
        public bool IsOnUiThread => false;
        public void RunOnUiThread(Action action) => Pending.Enqueue(action);
        /// <summary>
        /// Runs queued actions in arrival order until the queue is empty, including any queued
        /// while draining.
        /// </summary>
        public void Drain() { while (Pending.Count > 0) Pending.Dequeue()(); }
    }

    private sealed class Settings : WidgetSettings;

    private sealed class CountingViewModel(IThreadMarshaller marshaller) : WidgetViewModel(marshaller, new Settings())
    {
        public List<MetricsSnapshot> Seen { get; } = [];
        public override string Title => "Counting";
        protected override void Update(MetricsSnapshot snapshot)
        {
            Seen.Add(snapshot);
            // The second snapshot throws here, yet the test still expects the third to arrive
            // afterwards.
            if (Seen.Count == 2) throw new InvalidOperationException("a failing update is logged, not thrown");
        }
    }

    [Fact]
    public void ActivatedViewModelReceivesSnapshotsOnTheUiThreadUntilDeactivated()
    {
        var marshaller = new QueueMarshaller();
        var session = new TestSession();
        var vm = new CountingViewModel(marshaller);

        vm.Activate(session);
        vm.Activate(session);   // a second activation does not subscribe twice
        session.Publish(MetricsSnapshot.Empty with { SensorHint = "one" });
        Assert.Empty(vm.Seen);  // nothing runs until the UI thread takes it
        marshaller.Drain();
        Assert.Equal("one", Assert.Single(vm.Seen).SensorHint);

        session.Publish(MetricsSnapshot.Empty);
        session.Publish(MetricsSnapshot.Empty);
        marshaller.Drain();
        // Three were seen: the failing second one was recorded before it threw, and the third
        // still followed.
        Assert.Equal(3, vm.Seen.Count);

        vm.Deactivate();
        session.Publish(MetricsSnapshot.Empty);
        marshaller.Drain();
        Assert.Equal(3, vm.Seen.Count);
    }
}
