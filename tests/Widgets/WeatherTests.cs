/*
 * Checks the weather widget's parsing. WeatherCode.Describe turns a numeric code and a night flag
 * into a label and an icon. The forecast and air-quality reply types bind the service's snake_case
 * JSON fields through JsonDefaults.Options, including nulls inside the hourly and daily arrays.
 */
using System.Text.Json;
using FenveVex.Core.Serialization;
using FenveVex.Widgets.Weather;
using Xunit;

namespace FenveVex.Tests.Widgets;

public sealed class WeatherTests
{
    [Theory]
    [InlineData(0.0, false, "Clear", "☀️")]
    [InlineData(0.0, true, "Clear", "🌙")]
    [InlineData(2.0, true, "Partly cloudy", "☁️")]
    [InlineData(63.0, false, "Rain", "🌧️")]
    [InlineData(null, false, "—", "🌡️")]
    public void WeatherCodesDescribeDayAndNight(double? code, bool night, string label, string icon)
        => Assert.Equal((label, icon), WeatherCode.Describe(code, night));

    [Fact]
    public void ForecastAndAirQualityRepliesBindTheServicesSnakeCaseFields()
    {
        // Raw string literal whose common indentation is stripped; the nulls in the arrays check
        // that missing hourly and daily values come through as null.
        const string forecast = """
        {"current":{"temperature_2m":21.4,"relative_humidity_2m":60,"apparent_temperature":20.1,"weather_code":3,
                    "wind_speed_10m":12.5,"wind_direction_10m":270,"pressure_msl":1013.2,"is_day":0},
         "hourly":{"time":["2026-07-17T18:00","2026-07-17T19:00"],"temperature_2m":[21.4,null],"weather_code":[3,61],
                   "precipitation_probability":[10,40],"uv_index":[1.5,0],"visibility":[24140,800],"dew_point_2m":[13.2,13]},
         "daily":{"time":["2026-07-17","2026-07-18"],"temperature_2m_max":[25,null],"temperature_2m_min":[14,12],
                  "precipitation_probability_max":[40,70],"weather_code":[61,3]}}
        """;
        var data = JsonSerializer.Deserialize<WeatherResponse>(forecast, JsonDefaults.Options)!;

        // is_day arrives as 0 and compares as an integer, while humidity and the weather code
        // compare as doubles.
        Assert.Equal((21.4, 60.0, 3.0, 270.0, 1013.2, 0), (data.Current!.Temperature2m, data.Current.RelativeHumidity2m, data.Current.WeatherCode,
            data.Current.WindDirection10m, data.Current.PressureMsl, data.Current.IsDay));
        Assert.Equal(new double?[] { 21.4, null }, data.Hourly!.Temperature2m);
        Assert.Equal(new double?[] { 24140, 800 }, data.Hourly.Visibility);
        // Time entries stay strings and are not parsed into dates.
        Assert.Equal("2026-07-17T19:00", data.Hourly.Time![1]);
        // precipitation_probability_max binds to PrecipitationMax, a property name that does not
        // simply mirror the JSON field.
        Assert.Equal(new double?[] { 40, 70 }, data.Daily!.PrecipitationMax);
        Assert.Equal(new double?[] { 25, null }, data.Daily.TemperatureMax);

        // us_aqi binds to UsAqi; pm2_5 is present in the reply but not checked.
        var air = JsonSerializer.Deserialize<AirQualityResponse>("""{"current":{"us_aqi":42,"pm2_5":7.1}}""", JsonDefaults.Options)!;
        Assert.Equal(42, air.Current!.UsAqi);
    }
}
