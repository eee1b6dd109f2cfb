using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Models;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Threading;
using FenveVex.Core.Units;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Sensors;

/// <summary>One labelled reading row, pre-formatted for the view.</summary>
public sealed record SensorRow(string Name, string ValueText, double Percent);

/// <summary>
/// Turns each metrics snapshot into ring percentages, pre-formatted texts and sorted rows for the
/// sensors view.
/// </summary>
public sealed class SensorsViewModel : WidgetViewModel
{
    private double _cpuTempPercent;
    private double _gpuTempPercent;
    private double _fanPercent;
    private bool _isTempAlert;
    private string _cpuTempText = "—";
    private string _gpuTempText = "—";
    private string _fanText = "OFF";
    private IReadOnlyList<SensorRow> _temperatures = System.Array.Empty<SensorRow>();
    private IReadOnlyList<SensorRow> _fans = System.Array.Empty<SensorRow>();
    private string _driverHint = string.Empty;
    private string _installButtonText = "Install sensor driver";
    private string _alertText = string.Empty;

    public SensorsViewModel(IThreadMarshaller marshaller, SensorsSettings settings)
        : base(marshaller, settings)
    {
        // Fire-and-forget: the command returns at once and the install updates the button text as
        // it progresses.
        InstallDriverCommand = new RelayCommand(() => { _ = InstallDriverAsync(); });
    }

    /// <summary>Actionable message when no hardware sensors are available (empty = none).</summary>
    public string DriverHint
    {
        get => _driverHint;
        private set
        {
            // Always raise — the provider instance can change (settings recreate) while the
            // message stays the same, and the setup banner must re-evaluate its visibility.
            SetProperty(ref _driverHint, value);
            // HasDriverHint depends on the same field, so it is raised along with it.
            OnPropertyChanged(nameof(HasDriverHint));
        }
    }

    public bool HasDriverHint => _driverHint.Length > 0;

    /// <summary>Install button: runs the PawnIO driver installer from the banner.</summary>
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
        // On failure, a pending restart takes priority over offering a retry.
        InstallButtonText = ok ? "Installed — restarting…" :
            PawnIOInstaller.RestartRequired ? "Restart Windows" : "Retry driver installation";
        if (!ok)
        {
            // Shows the installer's own message in the banner so the user sees why it failed.
            ApplyDriverHint(PawnIOInstaller.LastMessage);
        }
    }

    private void ApplyDriverHint(string? hint)
    {
        DriverHint = hint ?? string.Empty;
        // Raised unconditionally because SetProperty skips notification when the hint text is
        // unchanged.
        OnPropertyChanged(nameof(HasDriverHint));
    }

    public SensorsSettings Options => (SensorsSettings)Settings;

    public override string Title => "Hardware sensors";

    /// <summary>Ring fill for the CPU temperature (0–100, full scale at 100 °C).</summary>
    public double CpuTempPercent
    {
        get => _cpuTempPercent;
        private set => SetProperty(ref _cpuTempPercent, value);
    }

    public string CpuTempText
    {
        get => _cpuTempText;
        private set => SetProperty(ref _cpuTempText, value);
    }

    /// <summary>Ring fill for the GPU temperature (0–100, full scale at 100 °C).</summary>
    public double GpuTempPercent
    {
        get => _gpuTempPercent;
        private set => SetProperty(ref _gpuTempPercent, value);
    }

    public string GpuTempText
    {
        get => _gpuTempText;
        private set => SetProperty(ref _gpuTempText, value);
    }

    /// <summary>Ring fill for the peak fan speed (0–100, full scale at <see cref="SensorsSettings.FanFullScaleRpm"/>).</summary>
    public double FanPercent
    {
        get => _fanPercent;
        private set => SetProperty(ref _fanPercent, value);
    }

    public string FanText
    {
        get => _fanText;
        private set => SetProperty(ref _fanText, value);
    }

    public IReadOnlyList<SensorRow> Temperatures
    {
        get => _temperatures;
        private set
        {
            if (SetProperty(ref _temperatures, value))
            {
                OnPropertyChanged(nameof(HasTemperatures));
            }
        }
    }

    public IReadOnlyList<SensorRow> Fans
    {
        get => _fans;
        private set
        {
            if (SetProperty(ref _fans, value))
            {
                OnPropertyChanged(nameof(HasFans));
            }
        }
    }

    /// <summary>
    /// Also depends on a setting, so it can go stale until the next Temperatures change raises it.
    /// </summary>
    public bool HasTemperatures => Options.ShowTemperatures && _temperatures.Count > 0;

    /// <summary>True while any temperature is at or above the configured alert threshold.</summary>
    public bool IsTempAlert
    {
        get => _isTempAlert;
        private set => SetProperty(ref _isTempAlert, value);
    }

    /// <summary>Short badge text for the alert pill (e.g. "HOT 92°"); empty when no alert.</summary>
    public string AlertText
    {
        get => _alertText;
        private set => SetProperty(ref _alertText, value);
    }

    public bool HasFans => Options.ShowFans && _fans.Count > 0;

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Headline temperatures come from the collector's CPU and GPU readings.
        var cpuTemp = snapshot.Cpu?.TemperatureC;
        // Only the first GPU drives the headline ring.
        var gpuTemp = snapshot.Gpus is { Count: > 0 } gpus ? gpus[0].TemperatureC : (double?)null;
        // A missing reading shows an empty ring rather than hiding it; 105 °C clamps to 100.
        CpuTempPercent = System.Math.Clamp(cpuTemp ?? 0, 0, 100);
        CpuTempText = cpuTemp is { } cpu ? FormatTemp(cpu) : "—";
        GpuTempPercent = System.Math.Clamp(gpuTemp ?? 0, 0, 100);
        GpuTempText = gpuTemp is { } gpu ? FormatTemp(gpu) : "—";
        // Always reassign: DriverHint is an instance state, and a recreated widget (settings
        // change) must not keep hiding the banner behind the previous instance's cached hint.
        ApplyDriverHint(snapshot.SensorHint);

        // Mark the CPU temperature when the source flags it as approximate.
        if (snapshot.Cpu?.ApproximateTemperature == true && cpuTemp is { } approxCpu)
        {
            // Overwrites the text set above, so it must come after it.
            CpuTempText = "≈" + FormatTemp(approxCpu);
        }

        // Temperature alert, plus a badge reporting the peak value.
        var hottest = System.Math.Max(cpuTemp ?? 0, gpuTemp ?? 0);
        // A missing reading counts as 0 °C, so it never triggers the alert alone.
        IsTempAlert = hottest >= Options.TempAlertC;
        // A list so further alert reasons can be joined with " · "; empty list gives empty text
        // and hides the badge.
        var reasons = new List<string>(2);
        if (hottest >= Options.TempAlertC)
        {
            reasons.Add("HOT " + FormatTemp(hottest));
        }
        AlertText = string.Join(" · ", reasons);

        var readings = snapshot.Sensors ?? System.Array.Empty<SensorReading>();
        var fansList = readings.Where(s => s.Kind == "fan").ToList();
        // Peak across all fans, 0 when there are none.
        var peakRpm = fansList.Count > 0 ? fansList.Max(s => s.Value) : 0;
        var fullScale = System.Math.Max(500, Options.FanFullScaleRpm);
        // Example: 1800 RPM at full scale 2500 gives 72 %.
        FanPercent = System.Math.Clamp(peakRpm / fullScale * 100, 0, 100);
        // Example: 1530 RPM shows "1.5k", 820 shows "820", below 1 RPM shows "OFF".
        FanText = peakRpm >= 1
            ? (peakRpm >= 1000 ? (peakRpm / 1000).ToString("0.0", CultureInfo.InvariantCulture) + "k" : peakRpm.ToString("0", CultureInfo.InvariantCulture))
            : "OFF";

        // Rows: every temperature sensor, hottest first, capped at the setting.
        var maxRows = System.Math.Clamp(Options.MaxTemperatureRows, 4, 30);
        // Built even when the list is hidden; HasTemperatures applies ShowTemperatures instead.
        Temperatures = readings.Where(s => s.Kind == "temperature")
            .OrderByDescending(s => s.Value)
            .Take(maxRows)
            .Select(s => new SensorRow(Label(s), FormatTemp(s.Value, shortForm: false), System.Math.Clamp(s.Value, 0, 100)))
            .ToList();
        // Stopped fans (below 1 RPM) are left out of the rows.
        Fans = Options.ShowFans
            ? fansList
                .Where(s => s.Value >= 1)
                .Select(s => new SensorRow(Label(s), UnitFormat.Rpm(s.Value), System.Math.Clamp(s.Value / fullScale * 100, 0, 100)))
                .ToList()
            : System.Array.Empty<SensorRow>();
    }

    /// <summary>
    /// Prefixes the group only when the name does not already start with it, e.g. "CPU · Core 1"
    /// but not "CPU CPU Package".
    /// </summary>
    private static string Label(SensorReading s)
        => s.Name.StartsWith(s.Group, System.StringComparison.OrdinalIgnoreCase) ? s.Name : $"{s.Group} · {s.Name}";

    private string FormatTemp(double celsius, bool shortForm = true)
    {
        // Example: 85 °C gives 185 °F.
        var value = Options.UseFahrenheit ? celsius * 1.8 + 32 : celsius;
        return shortForm
            ? value.ToString("0", CultureInfo.InvariantCulture) + "°"
            : value.ToString("0", CultureInfo.InvariantCulture) + "°" + (Options.UseFahrenheit ? "F" : "C");
    }
}
