/*
 * Turns the CPU part of each MetricsSnapshot into display strings, a load history for the graph
 * and a list of per-core rows, with CpuSettings choosing units, the alert threshold and which
 * parts show. Update does this for each snapshot. It also passes the snapshot's sensor hint to the
 * same driver hint that a failed install sets. InstallDriverCommand starts the driver install and
 * reports progress and the result through InstallButtonText.
 */
using System.Collections.ObjectModel;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Cpu;

public sealed class CpuViewModel : HardwareWidgetViewModel
{
    private double _loadPercent;
    private bool _isTempAlert;
    /// <summary>
    /// Rows are reused and changed in place; Update only adds or removes rows at the end when the
    /// count changes.
    /// </summary>
    private readonly ObservableCollection<CoreItem> _cores = new();
    private string _loadText = "—";
    private string _headerText = string.Empty;
    private string _tempText = "—";
    private string _clockText = "—";
    private string _powerText = "—";
    private string _voltageText = "—";
    private string _fanText = "—";
    private string _nameText = string.Empty;
    private string _coresSummary = string.Empty;
    private string _driverHint = string.Empty;
    private string _installButtonText = "Install sensor driver";
    private string _alertText = string.Empty;

    public CpuViewModel(IThreadMarshaller marshaller, CpuSettings settings)
        : base(marshaller, settings, settings.HistoryCapacity)
    {
        // The returned task is discarded, so the command returns at once while the install runs.
        InstallDriverCommand = new RelayCommand(
            () => _ = InstallDriverAsync(), null);
    }

    public string DriverHint
    {
        get => _driverHint;
        private set => SetProperty(ref _driverHint, value);
    }

    public bool HasDriverHint => _driverHint.Length > 0;
    public RelayCommand InstallDriverCommand { get; }

    public string InstallButtonText
    {
        get => _installButtonText;
        private set => SetProperty(ref _installButtonText, value);
    }

    private async Task InstallDriverAsync()
    {
        InstallButtonText = "Installing…";
        var ok = await SensorDriver.InstallPawnIOAsync();
        // Success shows the restarting text; otherwise the installer's RestartRequired flag picks
        // between the restart prompt and a retry label.
        InstallButtonText = ok ? "Installed — restarting…"
            : PawnIOInstaller.RestartRequired ? "Restart Windows"
            : "Retry driver installation";
        if (!ok)
        {
            ApplyDriverHint(PawnIOInstaller.LastMessage);
        }
    }

    /// <summary>
    /// A null hint becomes empty, which makes HasDriverHint false; that property has no backing
    /// field, so its change is raised by hand.
    /// </summary>
    private void ApplyDriverHint(string? hint)
    {
        DriverHint = hint ?? string.Empty;
        OnPropertyChanged(nameof(HasDriverHint));
    }

    public CpuSettings Options => (CpuSettings)Settings;

    public override string Title => "CPU";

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

    public string HeaderText
    {
        get => _headerText;
        private set => SetProperty(ref _headerText, value);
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

    public string PowerText
    {
        get => _powerText;
        private set => SetProperty(ref _powerText, value);
    }

    public string VoltageText
    {
        get => _voltageText;
        private set => SetProperty(ref _voltageText, value);
    }

    public string FanText
    {
        get => _fanText;
        private set => SetProperty(ref _fanText, value);
    }

    public string NameText
    {
        get => _nameText;
        private set => SetProperty(ref _nameText, value);
    }

    public string CoresSummary
    {
        get => _coresSummary;
        private set => SetProperty(ref _coresSummary, value);
    }

    public bool HasPerCore => Options.ShowPerCore && _cores.Count > 0;
    public bool ShowGraph => Options.ShowGraph;
    public bool ShowDetails => Options.ShowDetails;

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

    /// <summary>
    /// GraphCapacity is read from the buffer, so it is raised by hand after the buffer is replaced.
    /// </summary>
    protected override void OnSettingsChanged()
    {
        ResizeHistory(Options.HistoryCapacity);
        OnPropertyChanged(nameof(GraphCapacity));
    }

    public ObservableCollection<CoreItem> Cores => _cores;

    protected override void Update(MetricsSnapshot snapshot)
    {
        var cpu = snapshot.Cpu;
        // Without CPU data only the load, the header and the graph change; pushing 0 keeps the
        // graph moving, and the other texts keep their previous values.
        if (cpu is null)
        {
            LoadText = "—";
            HeaderText = string.Empty;
            PushHistory(0);
            return;
        }

        NameText = ShortenName(cpu.Name);
        // Missing load counts as 0, and the value is clamped: 104.2 shows as "100%", and 37.6
        // rounds to "38%".
        var load = Math.Clamp(cpu.Load ?? 0, 0, 100);
        LoadPercent = load;
        LoadText = $"{load:0}%";
        PushHistory(load);

        var tempStr = cpu.TemperatureC is { } tc
            ? UnitFormat.Temperature(tc, Options.UseFahrenheit)
            : null;
        var clockStr = cpu.ClockMhz is { } clk
            ? UnitFormat.Clock(clk, true)
            : null;

        // An approximate reading gets a ≈ prefix and an (ACPI) suffix.
        TempText = tempStr is null
            ? "—"
            : cpu.ApproximateTemperature
                ? $"≈ {tempStr} (ACPI)"
                : tempStr;
        ApplyDriverHint(snapshot.SensorHint);
        // The alert compares the raw Celsius value with TempAlertC even when Fahrenheit is shown;
        // the alert text uses the displayed string.
        IsTempAlert = cpu.TemperatureC is { } t && t >= Options.TempAlertC;
        AlertText = IsTempAlert && tempStr is not null ? $"HOT {tempStr}" : string.Empty;
        ClockText = clockStr ?? "—";
        PowerText = cpu.PackagePowerW is { } w ? $"{w:0.0} W" : "—";
        // A zero or negative voltage or fan speed is shown as missing.
        VoltageText = cpu.Voltage is { } v && v > 0 ? UnitFormat.Voltage(v) : "—";
        FanText = cpu.FanRpm is { } rpm && rpm > 0 ? UnitFormat.Rpm(rpm) : "—";

        var headerParts = new List<string>();
        if (Options.ShowClock && clockStr is not null) { headerParts.Add(clockStr); }
        if (Options.ShowTemperature && tempStr is not null) { headerParts.Add(tempStr); }
        // Only the parts that are enabled and present are joined; with both it reads "clock ·
        // temp", and with neither it is empty.
        HeaderText = string.Join(" · ", headerParts);

        if (Options.ShowPerCore && cpu.PerCoreLoad is { Count: > 0 } cores)
        {
            // With MaxCoresShown 8 and 16 values, 8 rows show; a setting of 0 still shows 1.
            // Because n never exceeds cores.Count, cores[i] stays in range.
            var n = Math.Clamp(Options.MaxCoresShown, 1, cores.Count);
            while (_cores.Count > n) { _cores.RemoveAt(_cores.Count - 1); }
            while (_cores.Count < n) { _cores.Add(new CoreItem()); }

            // The peak and the count in CoresSummary cover all values, not only the rows shown,
            // e.g. "16 threads · max 92%" with 8 rows.
            var peak = cores.Count > 0
                ? Math.Clamp(cores.Max(), 0, 100)
                : 0;
            for (var i = 0; i < _cores.Count; i++)
            {
                var coreLoad = Math.Clamp(cores[i], 0, 100);
                _cores[i].Name = $"Core {i + 1}: {coreLoad:0}%";
                _cores[i].Load = coreLoad;
                // Per-core clocks are used only when their list has the same length as the load
                // list; otherwise each row shows 0.
                if (cpu.PerCoreClockMhz is { Count: > 0 } clocks
                    && clocks.Count == cores.Count
                    && i < clocks.Count)
                {
                    _cores[i].ClockMhz = clocks[i];
                }
                else
                {
                    _cores[i].ClockMhz = 0;
                }
            }

            CoresSummary = $"{cores.Count} threads · max {peak:0}%";
        }
        else if (_cores.Count > 0)
        {
            _cores.Clear();
        }

        // HasPerCore depends on both the settings and the row count, so it is raised after every
        // update.
        OnPropertiesChanged(nameof(HasPerCore));
    }

    private static readonly char[] SplitChars = ['@'];

    /// <summary>
    /// Keeps the text before '@' and removes the trademark marks and the CPU and Processor
    /// suffixes: "Vendor(R) Model(TM) X1 CPU @ 3.60GHz" becomes "Vendor Model X1", and "Model X
    /// 8-Core Processor" becomes "Model X".
    /// </summary>
    private static string ShortenName(string name)
    {
        var brand = name.Split(SplitChars)[0];
        return System.Text.RegularExpressions.Regex.Replace(
            brand,
            @"\s+\d+-Core\s+Processor|\s+Processor|\(R\)|\(TM\)|\s+CPU",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
    }
}
