/*
 * Turns each metrics snapshot into display values for one GPU: load, VRAM, temperature and clock
 * rings, the load graph, a VRAM sparkline, and detail strings. Update picks a GPU by the
 * configured index and then fills every section in turn. A missing sensor value becomes 0 for a
 * ring and "—" for text. The base class owns the load history; this class keeps a parallel VRAM
 * history buffer of the same span and resizes both together when settings change.
 */
using FenveVex.Core.History;
using FenveVex.Core.Models;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Gpu;

public sealed class GpuViewModel : HardwareWidgetViewModel
{
    private string _nameText = string.Empty;

    private double _loadPercent;

    private string _loadText = "—";

    private double _vramPercent;

    private string _vramPercentText = "—";

    private double _tempPercent;

    private string _tempShortText = "—";

    private double _clockPercent;

    private string _clockShortText = "—";

    private string _vramText = "—";

    private string _tempText = "—";

    private string _clockText = "—";

    private string _memClockText = "—";

    private string _fanText = "—";

    private string _voltageText = "—";

    private bool _isTempAlert;

    private string _alertText = string.Empty;

    /// <summary>
    /// Starts at 1 rather than 0, so the clock ratio never divides by zero before the first real
    /// reading raises it.
    /// </summary>
    private double _maxClockSeen = 1;

    private HistoryBuffer _vramHistoryBuffer;

    private double[] _vramHistory = Array.Empty<double>();

    private bool _showSparkline = true;

    public GpuViewModel(IThreadMarshaller marshaller, GpuSettings settings)
        : base(marshaller, settings, settings.HistoryCapacity)
    {
        // Sized from the base class's graph capacity, so the VRAM sparkline keeps the same number
        // of samples as the load graph.
        _vramHistoryBuffer = new HistoryBuffer(GraphCapacity);
        ToggleSparklineCommand = new RelayCommand(() => ShowSparkline = !ShowSparkline);
    }

    /// <summary>Clicking a metric card shows or hides the sparklines on both cards.</summary>
    public RelayCommand ToggleSparklineCommand { get; }

    public bool ShowSparkline
    {
        get => _showSparkline;
        private set => SetProperty(ref _showSparkline, value);
    }

    /// <summary>VRAM percent history for the VRAM card's sparkline, oldest first.</summary>
    public double[] VramHistory
    {
        get => _vramHistory;
        private set => SetProperty(ref _vramHistory, value);
    }

    public GpuSettings Options => (GpuSettings)Settings;

    public override string Title => "GPU";

    public string NameText
    {
        get => _nameText;
        private set => SetProperty(ref _nameText, value);
    }

    public double LoadPercent
    {
        get => _loadPercent;
        private set => SetProperty(ref _loadPercent, value);
    }

    public string LoadText
    {
        get => _loadText;
        private set => SetProperty(ref _loadText, value);
    }

    public double VramPercent
    {
        get => _vramPercent;
        private set => SetProperty(ref _vramPercent, value);
    }

    public string VramPercentText
    {
        get => _vramPercentText;
        private set => SetProperty(ref _vramPercentText, value);
    }

    public double TempPercent
    {
        get => _tempPercent;
        private set => SetProperty(ref _tempPercent, value);
    }

    public string TempShortText
    {
        get => _tempShortText;
        private set => SetProperty(ref _tempShortText, value);
    }

    public double ClockPercent
    {
        get => _clockPercent;
        private set => SetProperty(ref _clockPercent, value);
    }

    public string ClockShortText
    {
        get => _clockShortText;
        private set => SetProperty(ref _clockShortText, value);
    }

    public string VramText
    {
        get => _vramText;
        private set => SetProperty(ref _vramText, value);
    }

    public string TempText
    {
        get => _tempText;
        private set => SetProperty(ref _tempText, value);
    }

    public string ClockText
    {
        get => _clockText;
        private set => SetProperty(ref _clockText, value);
    }

    public string MemClockText
    {
        get => _memClockText;
        private set => SetProperty(ref _memClockText, value);
    }

    public string FanText
    {
        get => _fanText;
        private set => SetProperty(ref _fanText, value);
    }

    public string VoltageText
    {
        get => _voltageText;
        private set => SetProperty(ref _voltageText, value);
    }

    // Section visibility — convenience wrappers so the view's "Show" switches
    // read naturally without reaching through .Options.
    public bool ShowGraph => Options.ShowGraph;

    public bool ShowRings => Options.ShowRings;

    public bool ShowDetails => Options.ShowDetails;

    public bool ShowVram => Options.ShowVram;

    public bool ShowTemperature => Options.ShowTemperature;

    public bool ShowClock => Options.ShowClock;

    public bool IsTempAlert
    {
        get => _isTempAlert;
        private set => SetProperty(ref _isTempAlert, value);
    }

    public string AlertText
    {
        get => _alertText;
        private set => SetProperty(ref _alertText, value);
    }

    protected override void OnSettingsChanged()
    {
        // Both histories are resized to the new span, and VramHistory is reassigned so the
        // sparkline picks up the resized buffer.
        ResizeHistory(Options.HistoryCapacity);
        _vramHistoryBuffer = Resize(_vramHistoryBuffer, Options.HistoryCapacity);
        VramHistory = _vramHistoryBuffer.ToArray();
    }

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Pick returns null for a null or empty GPU list, which leads to the "no GPU" branch.
        var gpu = Pick(snapshot.Gpus);
        if (gpu is null)
        {
            // No GPU sensors available — show a "no GPU" message and keep the widget shell.
            NameText = "No GPU sensors";
            LoadText = "—";
            // A zero is still pushed so the load graph keeps advancing one sample per update while
            // sensors are absent.
            PushHistory(0);
            return;
        }

        // Brand-prefixed trimming; see ShortenName.
        NameText = ShortenName(gpu.Name);

        // ---- Load ring + graph ----
        var load = Math.Clamp(gpu.CoreLoad ?? 0, 0d, 100d);
        // A missing core load counts as 0, and a reading such as 130 is clamped to 100, so the
        // ring and graph stay within 0–100.
        LoadPercent = load;
        LoadText = $"{load:0}%";
        PushHistory(load);

        // ---- VRAM ring ----
        if (gpu.VramPercent is { } vram)
        {
            VramPercent = Math.Clamp(vram, 0d, 100d);
            VramPercentText = $"{vram:0}%";
        }
        else
        {
            VramPercent = 0;
            VramPercentText = "—";
        }
        // A sample is added on every update, including 0 when VRAM percent is missing, so the
        // sparkline stays aligned with the load graph.
        _vramHistoryBuffer.Add(VramPercent);
        VramHistory = _vramHistoryBuffer.ToArray();

        // Prefers "used / total" in bytes when both values are present and total is positive.
        // Otherwise it falls back to the percent, and then to "—".
        VramText = gpu.VramUsedBytes is { } used && gpu.VramTotalBytes is { } total && total > 0
            ? $"{UnitFormat.Bytes(used, 1)} / {UnitFormat.Bytes(total, 1)}"
            : gpu.VramPercent is { } p ? $"{p:0}%" : "—";

        // ---- Temperature ring ----
        if (gpu.TemperatureC is { } temp)
        {
            // The ring treats degrees Celsius directly as a 0–100 scale, so 83 °C fills 83% of it.
            TempPercent = Math.Clamp(temp, 0, 100);
            // Conversion for the short readout and the badge: 83 °C × 1.8 + 32 = 181.4, shown as
            // "181°".
            var displayedTemp = Options.UseFahrenheit ? temp * 1.8 + 32 : temp;
            TempShortText = $"{displayedTemp:0}°";
            TempText = UnitFormat.Temperature(temp, Options.UseFahrenheit);
            // The threshold is always compared in Celsius, so switching to Fahrenheit does not
            // move the alert point.
            IsTempAlert = temp >= Options.TempAlertC;
            AlertText = IsTempAlert ? $"HOT {displayedTemp:0}°" : string.Empty;
        }
        else
        {
            TempPercent = 0;
            TempShortText = "—";
            TempText = "—";
            IsTempAlert = false;
        }

        // ---- Clock ring + short readout ----
        if (gpu.CoreClockMhz is { } clockMhz)
        {
            // There is no known maximum clock, so the ring is relative to the
            // highest clock seen during this session.
            _maxClockSeen = Math.Max(_maxClockSeen, clockMhz);
            // Relative to the session peak. For example, readings of 1500 then 750 MHz give a peak
            // of 1500, so the ring shows 100% and then 50%. A new peak resets it to 100%.
            ClockPercent = Math.Clamp(clockMhz / _maxClockSeen * 100d, 0d, 100d);
            // Invariant GHz maths is locale-safe ("." separator); we still show two decimals.
            ClockShortText = (clockMhz / 1000d).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            ClockText = UnitFormat.MegaHertz(clockMhz);
        }
        else
        {
            ClockPercent = 0;
            ClockShortText = "—";
            ClockText = "—";
        }

        MemClockText = gpu.VramClockMhz is { } mem ? UnitFormat.MegaHertz(mem) : "—";
        FanText = gpu.FanPercent is { } fan ? $"{fan:0}%" : "—";
        // A voltage of zero or below is treated as no reading.
        VoltageText = gpu.Voltage is { } volt && volt > 0 ? UnitFormat.Voltage(volt) : "—";
    }

    private GpuReading? Pick(IReadOnlyList<GpuReading> gpus)
    {
        if (gpus is null || gpus.Count == 0)
        {
            return null;
        }

        // Clamping keeps a stale index usable. For example, an index of 3 with two GPUs selects
        // index 1.
        var index = Math.Clamp(Options.GpuIndex, 0, gpus.Count - 1);
        return gpus[index];
    }

    private static string ShortenName(string name)
    {
        // Order matters: the first brand found wins, and the name is cut from that point. For
        // example, "NVIDIA GeForce RTX 3080" matches "GeForce" before "NVIDIA" and becomes
        // "GeForce RTX 3080". A name with no listed brand is returned unchanged.
        foreach (var brand in new[] { "GeForce", "Radeon", "Arc", "NVIDIA", "AMD", "Intel" })
        {
            var idx = name.IndexOf(brand, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                return name[idx..];
            }
        }
        return name;
    }
}
