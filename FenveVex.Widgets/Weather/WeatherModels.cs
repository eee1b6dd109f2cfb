using System.Text.Json.Serialization;

namespace FenveVex.Widgets.Weather;

/// <summary>One hourly forecast row: "HH:mm", "21°", an emoji and the rain chance ("40%" or "").</summary>
public sealed record HourlyItem(string Time, string Temp, string Icon, string Rain);

/// <summary>One daily forecast row: "Mon", an emoji, and the high and low ("25°" or "—").</summary>
public sealed record DayItem(string Day, string Icon, string Max, string Min);

/// <summary>The forecast service's reply (default units: °C, km/h, hPa, metres).</summary>
public sealed class WeatherResponse
{
    public WeatherCurrent? Current { get; set; }
    public WeatherHourly? Hourly { get; set; }
    public WeatherDaily? Daily { get; set; }
}

public sealed class WeatherCurrent
{
    [JsonPropertyName("temperature_2m")] public double? Temperature2m { get; set; }
    [JsonPropertyName("relative_humidity_2m")] public double? RelativeHumidity2m { get; set; }
    [JsonPropertyName("apparent_temperature")] public double? ApparentTemperature { get; set; }
    [JsonPropertyName("weather_code")] public double? WeatherCode { get; set; }
    [JsonPropertyName("wind_speed_10m")] public double? WindSpeed10m { get; set; }
    [JsonPropertyName("wind_direction_10m")] public double? WindDirection10m { get; set; }
    [JsonPropertyName("pressure_msl")] public double? PressureMsl { get; set; }
    [JsonPropertyName("is_day")] public int? IsDay { get; set; }
}

/// <summary>Parallel hourly arrays; entry i of each belongs to Time[i].</summary>
public sealed class WeatherHourly
{
    [JsonPropertyName("time")] public List<string>? Time { get; set; }
    [JsonPropertyName("temperature_2m")] public List<double?>? Temperature2m { get; set; }
    [JsonPropertyName("weather_code")] public List<double?>? WeatherCode { get; set; }
    [JsonPropertyName("precipitation_probability")] public List<double?>? PrecipitationProbability { get; set; }
    [JsonPropertyName("uv_index")] public List<double?>? UvIndex { get; set; }
    [JsonPropertyName("visibility")] public List<double?>? Visibility { get; set; }
    [JsonPropertyName("dew_point_2m")] public List<double?>? DewPoint2m { get; set; }
}

/// <summary>Parallel daily arrays; entry 0 is today.</summary>
public sealed class WeatherDaily
{
    [JsonPropertyName("time")] public List<string>? Time { get; set; }
    [JsonPropertyName("temperature_2m_max")] public List<double?>? TemperatureMax { get; set; }
    [JsonPropertyName("temperature_2m_min")] public List<double?>? TemperatureMin { get; set; }
    [JsonPropertyName("precipitation_probability_max")] public List<double?>? PrecipitationMax { get; set; }
    [JsonPropertyName("weather_code")] public List<double?>? WeatherCode { get; set; }
}

/// <summary>The air-quality service's reply.</summary>
public sealed class AirQualityResponse
{
    public AirQualityCurrent? Current { get; set; }
}

public sealed class AirQualityCurrent
{
    [JsonPropertyName("us_aqi")] public double? UsAqi { get; set; }
}
