/*
 * Turns each metrics snapshot into the RAM widget's bindable figures and history, and separately
 * polls the top-memory app list on a 3-second timer. Update fills the percentages, byte texts and
 * alert from the snapshot's RAM data. RefreshProcessesAsync samples processes on a worker thread
 * and publishes the rows. The timer starts on activation or when settings enable the app list, and
 * stops when they disable it or on disposal.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using FenveVex.Core.Threading;
using FenveVex.Core.Models;
using FenveVex.Core.Units;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Ram;

/// <summary>RAM usage: computed percent with used / total amounts and usage history.</summary>
public sealed class RamViewModel : HardwareWidgetViewModel
{
    private readonly DispatcherTimer _processTimer;
    /// <summary>
    /// Set while a sample runs, so timer ticks and settings changes don't start overlapping
    /// samples.
    /// </summary>
    private bool _loadingProcesses;
    public RamViewModel(IThreadMarshaller marshaller, RamSettings settings) : base(marshaller, settings, settings.HistoryCapacity) {
        _processTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _processTimer.Tick += async (_, _) => await RefreshProcessesAsync();
    }

    /// <summary>
    /// Runs after settings edits: it resizes the history, then either starts the app list or stops
    /// and clears it.
    /// </summary>
    protected override void OnSettingsChanged()
    {
        ResizeHistory(Options.HistoryCapacity);
        if (Options.ShowProcesses) { _processTimer.Start(); _ = RefreshProcessesAsync(); }
        else { _processTimer.Stop(); Processes = []; }
    }
    public RamSettings Options => (RamSettings)Settings;
    public override string Title => "Memory (RAM)";
    public bool ShowProcesses => Options.ShowProcesses;
    public bool ShowDetails => Options.ShowDetails;
    public bool ShowGraph => Options.ShowUsageGraph;

    private bool _isUsageAlert;
    public bool IsUsageAlert { get => _isUsageAlert; private set => SetProperty(ref _isUsageAlert, value); }
    private string _alertText = string.Empty;
    public string AlertText { get => _alertText; private set => SetProperty(ref _alertText, value); }

    private double _usedPercent;
    public double UsedPercent { get => _usedPercent; private set => SetProperty(ref _usedPercent, value); }

    private string _usedText = "—";
    public string UsedText { get => _usedText; private set => SetProperty(ref _usedText, value); }

    private double _virtualPercent;
    public double VirtualPercent { get => _virtualPercent; private set => SetProperty(ref _virtualPercent, value); }

    private string _virtualText = "—";
    public string VirtualText { get => _virtualText; private set => SetProperty(ref _virtualText, value); }

    private string _usedBytesText = "—";
    public string UsedBytesText { get => _usedBytesText; private set => SetProperty(ref _usedBytesText, value); }

    private string _freeBytesText = "—";
    public string FreeBytesText { get => _freeBytesText; private set => SetProperty(ref _freeBytesText, value); }

    private string _virtualBytesText = "—";
    public string VirtualBytesText { get => _virtualBytesText; private set => SetProperty(ref _virtualBytesText, value); }

    private string _totalBytesText = "—";
    public string TotalBytesText { get => _totalBytesText; private set => SetProperty(ref _totalBytesText, value); }
    private IReadOnlyList<AppMemoryRow> _processes = Array.Empty<AppMemoryRow>();
    public IReadOnlyList<AppMemoryRow> Processes { get => _processes; private set => SetProperty(ref _processes, value); }

    protected override void OnActivated()
    {
        if (Options.ShowProcesses) { _processTimer.Start(); _ = RefreshProcessesAsync(); }
    }

    /// <summary>
    /// Only stops the timer; a sample already running still finishes and assigns its rows.
    /// </summary>
    protected override void OnDispose() => _processTimer.Stop();
    protected override void Update(MetricsSnapshot snapshot)
    {
        var ram = snapshot.Ram;
        // Without RAM data, only the percent text resets and a 0 goes into the history; the other
        // fields keep their last values.
        if (ram is null)
        {
            UsedText = "—";
            PushHistory(0);
            return;
        }

        // Prefer our computed percent (used/total); fall back to sensor LOAD.
        var usedPct = Math.Clamp(ram.UsedPercent ?? ram.Load ?? 0, 0, 100);
        // usedPct comes from UsedPercent, else Load, else 0, clamped to 0–100.
        UsedPercent = usedPct;
        UsedText = $"{usedPct:0}%";
        PushHistory(usedPct);
        // Compares the unrounded value: with the threshold at 90, a reading of 89.6 shows "90%"
        // but raises no alert.
        IsUsageAlert = usedPct >= Options.UsageAlertPercent;
        AlertText = IsUsageAlert ? $"{usedPct:0}% USED" : string.Empty;

        // The bar value is clamped but the text is not, so 104 gives a full bar labelled "104%".
        if (ram.VirtualPercent is { } vp)
        {
            VirtualPercent = Math.Clamp(vp, 0, 100);
            VirtualText = $"{vp:0}%";
        }
        else
        {
            VirtualPercent = 0;
            VirtualText = "—";
        }

        UsedBytesText = ram.UsedBytes is { } u ? UnitFormat.Bytes(u) : "—";
        FreeBytesText = ram.FreeBytes is { } f ? UnitFormat.Bytes(f) : "—";
        TotalBytesText = ram.TotalBytes is { } t ? UnitFormat.Bytes(t) : "—";
        // Shown only when both the virtual used and total bytes are known.
        VirtualBytesText = ram.VirtualUsedBytes is { } vu && ram.VirtualTotalBytes is { } vt
            ? $"{UnitFormat.Bytes(vu)} / {UnitFormat.Bytes(vt)}" : "—";
    }

    private async Task RefreshProcessesAsync()
    {
        // The flag is checked and set before any await, and cleared in finally even if sampling
        // throws.
        if (_loadingProcesses) return;
        _loadingProcesses = true;
        try
        {
            var count = Math.Clamp(Options.ProcessCount, 1, 30);
            // Sampling runs on the thread pool, so process enumeration stays off the calling
            // thread.
            var rows = await Task.Run(() => AppMemorySampler.Sample(count));
            // Any failure is swallowed below, leaving the previous list in place.
            Processes = rows;
        } catch { } finally { _loadingProcesses = false; }
    }
}
