/*
 * Turns each metrics snapshot into the network widget's display. It picks one adapter and formats
 * its download and upload rates. It pushes those rates into two history buffers that feed the
 * graph and the peak texts, and it integrates rate over elapsed time into session totals. A
 * separate dispatcher timer fetches the public IP every 30 minutes while that section is enabled.
 * Settings changes resize the buffers and start or stop the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using FenveVex.Core.History;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Network;

public sealed class NetworkViewModel : HardwareWidgetViewModel {
    /// <summary>
    /// One client is shared by all instances. A lookup that takes longer than 6 seconds throws and
    /// is shown as Offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>
    /// Rolling rate samples for the graph and peaks; these fields are reassigned when the capacity
    /// changes.
    /// </summary>
    private HistoryBuffer _down;
    private HistoryBuffer _up;
    private readonly DispatcherTimer _publicIpTimer;
    private double[] _downHistory = [];
    private double[] _upHistory = [];
    private string _downText = "—";
    private string _upText = "—";
    private string _peakDownText = "—";
    private string _peakUpText = "—";
    private string _adapterText = "No active adapter";
    private string _statusText = string.Empty;
    private string _ipText = "—";
    private string _publicIpText = "Looking up…";
    private string _totalSentText = "—";
    private string _totalReceivedText = "—";
    /// <summary>
    /// Timestamp of the last snapshot that had an adapter, used to measure the gap for totals.
    /// </summary>
    private DateTimeOffset? _lastSample;
    /// <summary>
    /// Name of the adapter last chosen automatically. Pick keeps that adapter unless a clearly
    /// busier one appears.
    /// </summary>
    private string? _autoAdapter;
    /// <summary>
    /// Byte totals accumulate for the life of this view model and are not reset here.
    /// </summary>
    private double _totalSent;
    private double _totalReceived;

    public NetworkViewModel(IThreadMarshaller marshaller, NetworkSettings settings) : base(marshaller, settings, settings.HistoryCapacity) {
        // The buffer size is clamped to 30–900 samples, so a stored capacity of 10 gives 30.
        _down = new HistoryBuffer(Math.Clamp(settings.HistoryCapacity, 30, 900));
        _up = new HistoryBuffer(Math.Clamp(settings.HistoryCapacity, 30, 900));
        _publicIpTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _publicIpTimer.Tick += async (_, _) => await RefreshPublicIpAsync();
    }

    public NetworkSettings Options => (NetworkSettings)Settings;
    public override string Title => "Network";

    protected override void OnSettingsChanged() {
        // Resizes the buffers and republishes their contents, so bound views update without
        // waiting for the next snapshot.
        ResizeHistory(Options.HistoryCapacity);
        _down = Resize(_down, Options.HistoryCapacity);
        _up = Resize(_up, Options.HistoryCapacity);
        DownHistory = _down.ToArray();
        UpHistory = _up.ToArray();
        // Enabling the public IP triggers an immediate lookup instead of waiting up to 30 minutes
        // for the first tick.
        if (Options.ShowPublicIp) { _publicIpTimer.Start(); _ = RefreshPublicIpAsync(); } else _publicIpTimer.Stop();
    }

    private string Rate(double bytesPerSec) => Options.UseBits ? UnitFormat.BitsPerSecond(bytesPerSec) : UnitFormat.BytesPerSecond(bytesPerSec, 1);

    public string DownText { get => _downText; private set => SetProperty(ref _downText, value); }
    public string UpText { get => _upText; private set => SetProperty(ref _upText, value); }
    public string PeakDownText { get => _peakDownText; private set => SetProperty(ref _peakDownText, value); }
    public string PeakUpText { get => _peakUpText; private set => SetProperty(ref _peakUpText, value); }
    public string AdapterText { get => _adapterText; private set => SetProperty(ref _adapterText, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string IpText { get => _ipText; private set => SetProperty(ref _ipText, value); }
    public string PublicIpText { get => _publicIpText; private set => SetProperty(ref _publicIpText, value); }
    public string TotalSentText { get => _totalSentText; private set => SetProperty(ref _totalSentText, value); }
    public string TotalReceivedText { get => _totalReceivedText; private set => SetProperty(ref _totalReceivedText, value); }
    public double[] DownHistory { get => _downHistory; private set => SetProperty(ref _downHistory, value); }
    public double[] UpHistory { get => _upHistory; private set => SetProperty(ref _upHistory, value); }
    public bool ShowPublicIp => Options.ShowPublicIp;
    public bool ShowIp => Options.ShowIp;
    public bool ShowTotals => Options.ShowTotals;
    public bool ShowGraph => Options.ShowGraph;

    protected override void OnActivated() { if (Options.ShowPublicIp) { _publicIpTimer.Start(); _ = RefreshPublicIpAsync(); } }
    protected override void OnDispose() => _publicIpTimer.Stop();

    protected override void Update(MetricsSnapshot snapshot) {
        var primary = Pick(snapshot.Adapters);
        // With no adapter, only the rate, adapter, status and IP texts reset. Peaks, graph
        // history, totals and _lastSample keep their last values.
        if (primary is null) {
            DownText = "—";
            UpText = "—";
            AdapterText = "No active adapter";
            StatusText = string.Empty;
            IpText = "—";
            return;
        }
        DownText = Rate(primary.DownBytesPerSec);
        UpText = Rate(primary.UpBytesPerSec);
        AdapterText = primary.Name;
        StatusText = primary.IsUp ? "Connected" : "Disconnected";
        IpText = primary.IpV4 ?? "—";
        _down.Add(primary.DownBytesPerSec);
        _up.Add(primary.UpBytesPerSec);
        DownHistory = _down.ToArray();
        UpHistory = _up.ToArray();
        // Peaks cover only the samples still in the buffers, so a burst drops out of the peak once
        // it leaves the graph's span.
        PeakDownText = Rate(_down.Max());
        PeakUpText = Rate(_up.Max());
        if (_lastSample is { } previous) {
            // The gap is clamped to 0–10 s. Samples 1 s apart at 2,000,000 B/s add 2,000,000
            // bytes. A 60 s gap counts as only 10 s, and a clock that moves backwards adds
            // nothing.
            var delta = Math.Clamp((snapshot.Timestamp - previous).TotalSeconds, 0, 10);
            _totalSent += primary.UpBytesPerSec * delta;
            _totalReceived += primary.DownBytesPerSec * delta;
        }
        _lastSample = snapshot.Timestamp;
        TotalSentText = UnitFormat.Bytes(_totalSent, 1);
        TotalReceivedText = UnitFormat.Bytes(_totalReceived, 1);
    }

    private async Task RefreshPublicIpAsync() {
        try {
            // The response is trimmed. An empty body, or one of 64 or more characters, shows as
            // Unavailable, and any exception shows as Offline.
            var ip = (await Http.GetStringAsync("https://api.ipify.org")).Trim();
            PublicIpText = ip.Length > 0 && ip.Length < 64 ? ip : "Unavailable";
        } catch { PublicIpText = "Offline"; }
    }

    private NetworkAdapterReading? Pick(IReadOnlyList<NetworkAdapterReading>? adapters) {
        if (adapters is null || adapters.Count == 0) return null;
        // A configured name matches case-insensitively. If it is absent, the automatic ranking
        // below applies.
        if (!string.IsNullOrWhiteSpace(Options.AdapterName) &&
            adapters.FirstOrDefault(a => a.Name.Equals(Options.AdapterName, StringComparison.OrdinalIgnoreCase)) is { } selected) return selected;
        // Active means up or carrying traffic; if no adapter qualifies, every adapter stays a
        // candidate.
        var active = adapters.Where(a => a.IsUp || a.DownBytesPerSec + a.UpBytesPerSec > 0).ToList();
        var candidates = active.Count > 0 ? active : adapters.ToList();
        // The ranking puts non-virtual names first, then adapters with an IPv4 address, then the
        // highest combined traffic.
        var strongest = candidates
            .OrderBy(a => IsVirtualAdapter(a.Name))
            .ThenByDescending(a => a.IpV4 is not null)
            .ThenByDescending(a => a.DownBytesPerSec + a.UpBytesPerSec)
            .FirstOrDefault();
        // The earlier automatic choice counts only if it is still a candidate and up.
        var previous = _autoAdapter is null ? null : candidates.FirstOrDefault(a => a.Name == _autoAdapter && a.IsUp);
        if (previous is not null && strongest is not null && !ReferenceEquals(previous, strongest)) {
            var previousTraffic = previous.DownBytesPerSec + previous.UpBytesPerSec;
            // The code switches only when the new adapter carries at least twice the old traffic
            // and at least 20,000 B/s. With old 5,000 and new 15,000 the threshold is 20,000, so
            // it keeps the old one. With old 50,000 and new 120,000 the threshold is 100,000, so
            // it switches.
            if (strongest.DownBytesPerSec + strongest.UpBytesPerSec < Math.Max(previousTraffic * 2, 20_000)) return previous;
        }
        _autoAdapter = strongest?.Name;
        return strongest;
    }

    /// <summary>
    /// Markers match as case-insensitive substrings. A match only lowers an adapter's rank; it
    /// never excludes the adapter.
    /// </summary>
    private static readonly string[] VirtualMarkers = ["vEthernet", "Hyper-V", "VMware", "VirtualBox", "Virtual", "WSL", "Docker", "TAP", "Npcap", "Loopback", "Bluetooth"];
    private static bool IsVirtualAdapter(string name) => VirtualMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));
}
