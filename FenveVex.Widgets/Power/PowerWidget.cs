/*
 * Builds the hardware power widget's rows and hints from each snapshot. It filters the power
 * sensors and adds the CPU package figure when no sensor already reports it. It then sorts and
 * formats the rows and derives hints about what the readings cover. PowerWidget registers this
 * view model under the id "power" and pairs it with its view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Power;

public sealed class PowerViewModel : WidgetViewModel {
    public IReadOnlyList<PowerRow> Power { get; private set; } = [];
    public string PowerHint { get; private set; } = "Power readings are unavailable on this hardware.";
    public string BoardHint { get; private set; } = string.Empty;
    public string UpdatedText { get; private set; } = "Waiting for sensor readings…";

    public PowerViewModel(Core.Threading.IThreadMarshaller marshaller, PowerSettings settings)
        : base(marshaller, settings) { }

    public override string Title => "Hardware power";

    protected override void Update(Core.Models.MetricsSnapshot snapshot) {
        // Keeps sensors of kind "power" that have finite, non-negative values; a null sensor list
        // counts as empty.
        var sensors = (snapshot.Sensors ?? []).Where(s => s.Kind == "power" && double.IsFinite(s.Value) && s.Value >= 0).ToList();
        // The snapshot's CPU package power goes first, but only if no CPU-group sensor already has
        // "Package" in its name, so the figure isn't listed twice.
        if (snapshot.Cpu?.PackagePowerW is { } cpuPower && double.IsFinite(cpuPower) && cpuPower >= 0
            && !sensors.Any(s => s.Group.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) && s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)))
            sensors.Insert(0, new Core.Models.SensorReading("CPU", "Package", "power", cpuPower));
        // Rows are ordered CPU groups, then GPU, then the rest, alphabetically by group, with
        // "Total board" rows first inside each group. Values print with one decimal, e.g. 12.345
        // becomes "12.3 W".
        Power = sensors
            .OrderBy(s => s.Group.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) ? 0 : s.Group.StartsWith("GPU", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(s => s.Group)
            .ThenBy(s => s.Name.Contains("Total board", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(s => new PowerRow(s.Group, s.Name, s.Value.ToString("0.0", CultureInfo.InvariantCulture) + " W"))
            .ToArray();
        // If any PSU sensor is present, the overlap warning is chosen; otherwise the total-power
        // hint is used.
        PowerHint = sensors.Count == 0 ? "Power readings are unavailable on this hardware."
            : sensors.Any(s => s.Group.StartsWith("PSU", StringComparison.OrdinalIgnoreCase)) ? "Readings can overlap. PSU output is not wall-socket consumption."
            : "Total PC power unavailable: a supported PSU with telemetry is required. Component readings are not added together.";
        var gpuGroups = sensors.Where(s => s.Group.StartsWith("GPU", StringComparison.OrdinalIgnoreCase)).GroupBy(s => s.Group);
        // Adds one line for each GPU group that lacks a "Total board" reading; the result is empty
        // when every GPU group has one.
        BoardHint = string.Join("\n", gpuGroups.Where(g => !g.Any(s => s.Name.Contains("Total board", StringComparison.OrdinalIgnoreCase)))
            .Select(g => g.Key + ": total board power unavailable. Chip/package readings cover a different scope."));
        // Replaces the text above only when GPUs are reported but none of them has a power sensor.
        if (!gpuGroups.Any() && snapshot.Gpus is { Count: > 0 })
            BoardHint = "GPU power unavailable: the graphics driver is not exposing a readable power sensor.";
        UpdatedText = "Live readings · " + snapshot.Timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // The properties have plain setters, so an empty property name is raised to tell WPF
        // bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }
}

[Widget("power", "Hardware power", Description = "CPU, GPU and supported PSU power readings with explicit measurement scopes", Category = WidgetCategories.Hardware)]
public sealed class PowerWidget : WidgetBase<PowerSettings, PowerViewModel> {
    public override string Id => "power";
    public override string DisplayName => "Hardware power";
    public override string Description => "CPU, GPU and supported PSU power readings";
    public override string Category => WidgetCategories.Hardware;

    protected override PowerViewModel CreateViewModel(IServiceProvider services, PowerSettings settings)
        => new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(PowerViewModel viewModel) => new PowerView();
}
