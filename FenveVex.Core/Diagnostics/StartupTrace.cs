using System.Diagnostics;

namespace FenveVex.Core.Diagnostics;

/// <summary>Logs start-up milestones with the time elapsed since the process-start clock.</summary>
public static class StartupTrace
{
    private static long _boot = Stopwatch.GetTimestamp();

    /// <summary>Restarts the clock; called from the App's module initializer, before Main.</summary>
    public static void MarkBoot() => Interlocked.Exchange(ref _boot, Stopwatch.GetTimestamp());

    public static void Mark(string label)
        => Log.Info($"[startup +{Stopwatch.GetElapsedTime(Interlocked.Read(ref _boot)).TotalMilliseconds:0} ms] {label}");
}
