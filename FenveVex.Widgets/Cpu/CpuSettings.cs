/*
 * Declares the CPU widget's options as attributed properties with default values; each Setting
 * attribute gives the label, group and order, and the integer ones also carry a range and unit.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Cpu;

/// <summary>
/// Order values climb across groups, Sections 1 to 4, Header 10 and 11, Alerts 20 and 21, Graph 30,
/// so sorting by Order alone would still keep each group contiguous.
/// </summary>
public sealed class CpuSettings : WidgetSettings
{
    /// <summary>
    /// The section toggles all default to true, so a new widget starts with every section shown.
    /// </summary>
    [Setting("Load graph", Group = "Sections", Order = 1)]
    public bool ShowGraph { get; set; } = true;

    [Setting("Per-core rings", Group = "Sections", Order = 2,
        Description = "One ring per logical processor (thread).")]
    public bool ShowPerCore { get; set; } = true;

    /// <summary>
    /// MaxSource lowers the slider ceiling to the machine's thread count; 256 is the fixed upper
    /// bound.
    /// </summary>
    [Setting("Cores shown", Group = "Sections", Order = 3, Min = 1, Max = 256, Unit = "cores",
        MaxSource = "cpuThreads")]
    public int MaxCoresShown { get; set; } = 256;

    [Setting("Details list", Group = "Sections", Order = 4,
        Description = "Temperature, clock, power, voltage and fan.")]
    public bool ShowDetails { get; set; } = true;

    [Setting("Clock speed in header", Group = "Header", Order = 10)]
    public bool ShowClock { get; set; } = true;

    [Setting("Temperature in header", Group = "Header", Order = 11)]
    public bool ShowTemperature { get; set; } = true;

    // Alerts.
    [Setting("Hot warning above", Group = "Alerts", Order = 20,
        Min = 60, Max = 100, Step = 1, Unit = "°C",
        Description = "Shows a red HOT badge when the CPU gets this warm.")]
    public int TempAlertC { get; set; } = 85;

    /// <summary>
    /// Unlike the other toggles it has no initializer, so it starts false.
    /// </summary>
    [Setting("Fahrenheit", Group = "Alerts", Order = 21)]
    public bool UseFahrenheit { get; set; }

    // Graph.
    [Setting("Graph time span", Group = "Graph", Order = 30,
        Min = 30, Max = 300, Step = 10, Unit = "s",
        Description = "How far back the graph goes (one bar per second at the default refresh rate).")]
    public int HistoryCapacity { get; set; } = 90;
}
