namespace FenveVex.Widgets.Weather;

/// <summary>
/// WMO weather interpretation codes (the numbering Open-Meteo uses), mapped to a label
/// and an emoji icon.
/// </summary>
public static class WeatherCode
{
    /// <summary>
    /// A null code, or any code not listed, gives "—" with a thermometer icon.
    /// </summary>
    public static (string Label, string Icon) Describe(double? code, bool night = false)
    {
        // A clear sky shows a moon at night.
        if (night && code is 0)
        {
            return ("Clear", "🌙");
        }

        // Parsed as night && (code is 1 or 2). At night, sun icons are replaced by a plain cloud.
        if (night && code is 1 or 2)
        {
            return (code is 1 ? "Mostly clear" : "Partly cloudy", "☁️");
        }

        return code switch
        {
            0 => ("Clear", "☀️"),
            1 => ("Mostly clear", "🌤️"),
            2 => ("Partly cloudy", "⛅"),
            3 => ("Overcast", "☁️"),
            45 or 48 => ("Fog", "🌫️"),
            51 or 53 or 55 => ("Drizzle", "🌦️"),
            56 or 57 => ("Freezing drizzle", "🌧️"),
            61 or 63 or 65 => ("Rain", "🌧️"),
            66 or 67 => ("Freezing rain", "🌧️"),
            71 or 73 or 75 => ("Snow", "🌨️"),
            77 => ("Snow grains", "🌨️"),
            80 or 81 or 82 => ("Rain showers", "🌧️"),
            85 or 86 => ("Snow showers", "🌨️"),
            95 => ("Thunderstorm", "⛈️"),
            96 or 99 => ("Hail storm", "⛈️"),
            _ => ("—", "🌡️"),
        };
    }
}
