/*
 * Sensors widget options that the view model reads on every update. Setting attributes label them
 * and place them in groups, with ranges where they apply.
 */
using System.Text.Json.Serialization;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Sensors;

public sealed class SensorsSettings : WidgetSettings
{
    [Setting("Fahrenheit", Group = "Alerts", Order = 11)]
    public bool UseFahrenheit { get; set; }

    [Setting("Temperature list", Group = "Sections", Order = 1)]
    public bool ShowTemperatures { get; set; } = true;

    /// <summary>
    /// The view model clamps this to 4–30 again, so an out-of-range stored value still yields a
    /// valid row count.
    /// </summary>
    [Setting("Sensors listed", Group = "Sections", Order = 2, Min = 4, Max = 30, Unit = "rows",
        Description = "The hottest sensors are listed first.")]
    public int MaxTemperatureRows { get; set; } = 12;

    [Setting("Fans", Group = "Sections", Order = 3)]
    public bool ShowFans { get; set; } = true;

    /// <summary>
    /// The view model also enforces a 500 RPM floor, so fan percentages never divide by a smaller
    /// value.
    /// </summary>
    [Setting("Max fan speed", Group = "Sections", Order = 4, Min = 500, Max = 5000, Step = 100, Unit = "RPM",
        Description = "Fan rings are full at this speed.")]
    public int FanFullScaleRpm { get; set; } = 2500;

    /// <summary>
    /// The threshold is always compared against Celsius readings, even when UseFahrenheit is on.
    /// </summary>
    [Setting("Hot warning above", Group = "Alerts", Order = 10, Min = 60, Max = 100, Step = 1, Unit = "°C")]
    public int TempAlertC { get; set; } = 85;
}
