using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Weather;

public sealed class WeatherSettings : WidgetSettings
{
    /// <summary>
    /// The city shown and looked up; the settings editor offers matches as it is typed and fills
    /// in the coordinates below.
    /// </summary>
    [Setting("City", Group = "Location", Order = 0, Lookup = "city")]
    public string LocationName { get; set; } = "London";

    [Setting("Latitude", Group = "Location", Order = 1)]
    public double Latitude { get; set; } = 51.5085;

    [Setting("Longitude", Group = "Location", Order = 2)]
    public double Longitude { get; set; } = -0.1257;

    /// <summary>The city the coordinates belong to; a different LocationName is looked up again.</summary>
    [Setting("Resolved location", Hidden = true)]
    public string? ResolvedLocation { get; set; } = "London";

    [Setting("Refresh every", Group = "Updates", Order = 10, Min = 10, Max = 180, Step = 5, Unit = "min")]
    public int RefreshMinutes { get; set; } = 30;

    [Setting("Hourly forecast", Group = "Sections", Order = 20)]
    public bool ShowHourly { get; set; } = true;

    [Setting("Daily forecast", Group = "Sections", Order = 21)]
    public bool ShowDaily { get; set; } = true;

    [Setting("Days", Group = "Sections", Order = 22, Min = 1, Max = 6, Step = 1)]
    public int DailyDays { get; set; } = 5;

    [Setting("Fahrenheit", Group = "Units", Order = 30)]
    public bool UseFahrenheit { get; set; }
}
