/*
 * Fetches weather for a named place from Open-Meteo and turns it into display strings and two
 * forecast lists. A dispatcher timer, started on activation, calls RefreshAsync at the configured
 * cadence. Each refresh geocodes the place name when it differs from the last resolved one,
 * storing the coordinates in settings. It then fetches the forecast, fills the current, today,
 * hourly and daily fields, and finally fetches air quality. The _refreshing and _refreshAgain
 * flags serialise refreshes. Failures switch the timer to a two-minute retry, and the next success
 * restores the configured interval.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Windows.Threading;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Models;
using FenveVex.Core.Serialization;
using FenveVex.Core.Threading;
using System.Text.Json;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Weather;

/// <summary>
/// Current conditions, hourly and daily forecast, air quality, and pressure from Open-Meteo,
/// which is free and keyless.
/// </summary>
public sealed class WeatherViewModel : WidgetViewModel
{
    /// <summary>
    /// One client is shared by every instance; the 8 second timeout makes a stalled request throw,
    /// which the refresh catch block reports as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set once the first forecast lands and never cleared, so a later failure keeps the last
    /// conditions on screen instead of "Offline".
    /// </summary>
    private bool _hasData;
    private string _airText = "—";
    private bool _refreshing;
    private bool _refreshAgain;
    /// <summary>
    /// True only while ResolveCityAsync reports its own settings write, so OnSettingsChanged does
    /// not start a second refresh.
    /// </summary>
    private bool _savingResolvedLocation;
    /// <summary>
    /// Indexed by the 45 degree sector the wind comes from; each arrow points downwind, so sector 0
    /// (from north) is a down arrow.
    /// </summary>
    private static readonly string[] Compass = { "↓", "↙", "←", "↖", "↑", "↗", "→", "↘" };
    private readonly ObservableCollection<HourlyItem> _hourly = new();
    private readonly ObservableCollection<DayItem> _days = new();
    private string _rainChanceText = "—";

    public WeatherViewModel(IThreadMarshaller marshaller, WeatherSettings settings)
        : base(marshaller, settings)
    {
        // The first interval comes from settings; the timer is only started in OnActivated.
        _refreshTimer = new DispatcherTimer { Interval = RefreshInterval() };
        // Fire and forget: RefreshAsync catches its own failures.
        _refreshTimer.Tick += (_, _) => _ = RefreshAsync();
    }

    public WeatherSettings Options => (WeatherSettings)Settings;
    public override string Title => "Weather";

    /// <summary>
    /// The location the caption shows. A name written all in one case is title-cased;
    /// a name with mixed casing is shown as typed.
    /// </summary>
    public string LocationText => TitleCase(Options.LocationName);

    /// <summary>
    /// Lower-cases before title-casing because ToTitleCase leaves all-capital words as they are. So
    /// "NEW YORK" and "new york" both become "New York", while mixed-case "McAllen" is only
    /// trimmed.
    /// </summary>
    private static string TitleCase(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string trimmed = text.Trim();
        bool oneCase = trimmed == trimmed.ToLowerInvariant() || trimmed == trimmed.ToUpperInvariant();
        return oneCase ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(trimmed.ToLowerInvariant()) : trimmed;
    }

    public bool ShowHourly => Options.ShowHourly;

    public bool HasData { get => _hasData; private set => SetProperty(ref _hasData, value); }

    private string _tempText = "—";
    public string TempText { get => _tempText; private set => SetProperty(ref _tempText, value); }

    private string _conditionText = "Loading…";
    public string ConditionText { get => _conditionText; private set => SetProperty(ref _conditionText, value); }

    private string _iconEmoji = "☁";
    public string IconEmoji { get => _iconEmoji; private set => SetProperty(ref _iconEmoji, value); }

    private string _feelsLikeText = "—";
    public string FeelsLikeText { get => _feelsLikeText; private set => SetProperty(ref _feelsLikeText, value); }

    private string _windText = "—";
    public string WindText { get => _windText; private set => SetProperty(ref _windText, value); }

    private string _dewPointText = "—";
    public string DewPointText { get => _dewPointText; private set => SetProperty(ref _dewPointText, value); }

    private string _pressureText = "—";
    public string PressureText { get => _pressureText; private set => SetProperty(ref _pressureText, value); }

    public string AirText { get => _airText; private set => SetProperty(ref _airText, value); }
    public string RainChanceText { get => _rainChanceText; private set => SetProperty(ref _rainChanceText, value); }
    public ObservableCollection<DayItem> Days => _days;

    /// <summary>Hides the row entirely when the option is off or the forecast hasn't arrived.</summary>
    public bool ShowDays => Options.ShowDaily && _days.Count > 0;

    private string _uvText = "—";
    public string UvText { get => _uvText; private set => SetProperty(ref _uvText, value); }

    private string _humidityText = "—";
    public string HumidityText { get => _humidityText; private set => SetProperty(ref _humidityText, value); }

    private string _visibilityText = "—";
    public string VisibilityText { get => _visibilityText; private set => SetProperty(ref _visibilityText, value); }

    private string _todayIcon = string.Empty;
    public string TodayIcon { get => _todayIcon; private set => SetProperty(ref _todayIcon, value); }

    private string _todayPrecipText = string.Empty;
    public string TodayPrecipText { get => _todayPrecipText; private set => SetProperty(ref _todayPrecipText, value); }

    private string _todayRangeText = string.Empty;
    public string TodayRangeText { get => _todayRangeText; private set => SetProperty(ref _todayRangeText, value); }

    private string _todaySummary = string.Empty;
    public string TodaySummary { get => _todaySummary; private set => SetProperty(ref _todaySummary, value); }

    private string _updatedText = string.Empty;
    public string UpdatedText { get => _updatedText; private set => SetProperty(ref _updatedText, value); }
    public ObservableCollection<HourlyItem> Hourly => _hourly;

    protected override void OnActivated()
    {
        // Catch a change made while the widget was off.
        _refreshTimer.Interval = RefreshInterval();
        _refreshTimer.Start();
        _ = RefreshAsync();
    }
    protected override void OnDispose() => _refreshTimer.Stop();

    protected override void OnSettingsChanged()
    {
        // Location settings take effect on the next fetch; the timer may follow a new interval.
        _refreshTimer.Interval = RefreshInterval();
        // ShowDays depends on ShowDaily, which may just have changed.
        OnPropertyChanged(nameof(ShowDays));
        // The resolve step saves the settings it fills in, which fires this. Kicking off another
        // fetch from here would only repeat the one already in progress.
        if (!_savingResolvedLocation)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Looks up the top geocoding match for the name and stores its coordinates and the name in
    /// settings. Returns false when the response has no results; network or JSON errors propagate
    /// to RefreshAsync, which shows them as offline.
    /// </summary>
    private async Task<bool> ResolveCityAsync(string city)
    {
        string url = "https://geocoding-api.open-meteo.com/v1/search?count=1&language=en&format=json&name="
            + Uri.EscapeDataString(city);
        using JsonDocument doc = JsonDocument.Parse(await Http.GetStringAsync(url));
        if (!doc.RootElement.TryGetProperty("results", out JsonElement results) || results.GetArrayLength() == 0)
        {
            return false;
        }

        JsonElement match = results[0];
        Options.Latitude = match.GetProperty("latitude").GetDouble();
        Options.Longitude = match.GetProperty("longitude").GetDouble();
        // Recording the name lets later refreshes skip geocoding while LocationName stays the
        // same, ignoring case.
        Options.ResolvedLocation = city;
        try
        {
            _savingResolvedLocation = true;
            NotifySettingsChanged();
        }
        finally
        {
            // Cleared in finally, so a throwing notification cannot leave later settings changes
            // unable to start a refresh.
            _savingResolvedLocation = false;
        }

        return true;
    }

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Driven by the refresh timer, not the shared snapshot.
    }

    /// <summary>
    /// Keeps the cadence between 10 minutes and 3 hours: 5 becomes 10, and 240 becomes 180.
    /// </summary>
    private TimeSpan RefreshInterval() => TimeSpan.FromMinutes(Math.Clamp(Options.RefreshMinutes, 10, 180));

    private async Task RefreshAsync()
    {
        // Overlapping calls would write into the collections at once. A refresh asked for while
        // one is running is remembered, so a setting changed mid-fetch still takes effect.
        if (_refreshing)
        {
            _refreshAgain = true;
            return;
        }

        _refreshing = true;
        try
        {
            // A null name is treated as empty.
            string city = (Options.LocationName ?? string.Empty).Trim();
            // An empty name needs no lookup and uses the stored coordinates. A name equal to the
            // last resolved one ignoring case (for example "paris" after "Paris") also skips
            // geocoding.
            bool resolved = city.Length == 0 || string.Equals(city, Options.ResolvedLocation, StringComparison.OrdinalIgnoreCase);
            if (!resolved)
            {
                resolved = await ResolveCityAsync(city);
            }

            if (!resolved)
            {
                // The early return still runs the finally block, and the timer keeps its interval,
                // so the lookup is retried at the normal cadence.
                ConditionText = "City not found";
                UpdatedText = $"Could not find \"{city}\" — check the spelling in Settings";
                return;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Coordinates use the invariant culture, so the decimal separator is always '.'. Seven
            // hourly entries cover the up to six shown hours, and seven days give today plus up to
            // six shown days. timezone=auto returns times in the location's local time.
            string url = "https://api.open-meteo.com/v1/forecast"
                + "?latitude=" + Options.Latitude.ToString(inv)
                + "&longitude=" + Options.Longitude.ToString(inv)
                + "&current=temperature_2m,relative_humidity_2m,apparent_temperature,weather_code,wind_speed_10m,wind_direction_10m,pressure_msl,is_day"
                + "&hourly=temperature_2m,weather_code,precipitation_probability,uv_index,visibility,dew_point_2m"
                + "&daily=temperature_2m_max,temperature_2m_min,precipitation_probability_max,weather_code"
                + "&forecast_hours=7&forecast_days=7&timezone=auto";

            using HttpResponseMessage response = await Http.GetAsync(url);
            // A non-success status throws here and lands in the catch block.
            response.EnsureSuccessStatusCode();
            WeatherResponse? data = JsonSerializer.Deserialize<WeatherResponse>(await response.Content.ReadAsStringAsync(), JsonDefaults.Options);
            WeatherCurrent? c = data?.Current;
            // A response with no current block leaves every field as it was and keeps the timer
            // interval unchanged.
            if (c is null)
            {
                return;
            }

            TempText = FormatTemp(c.Temperature2m ?? 0);
            HasData = true;

            (string label, string currentIcon) = WeatherCode.Describe(c.WeatherCode, night: c.IsDay is 0);
            ConditionText = label;
            IconEmoji = currentIcon;
            FeelsLikeText = c.ApparentTemperature.HasValue ? FormatTemp(c.ApparentTemperature.Value) : "—";
            HumidityText = c.RelativeHumidity2m.HasValue ? $"{c.RelativeHumidity2m.Value:0}%" : "—";
            // For example, 1013.2 becomes "1,013 hPa".
            PressureText = c.PressureMsl.HasValue ? c.PressureMsl.Value.ToString("#,0", inv) + " hPa" : "—";
            // TrimEnd drops the trailing space when Arrow returns an empty string for a missing
            // direction.
            WindText = c.WindSpeed10m.HasValue ? $"{c.WindSpeed10m.Value:0} km/h {Arrow(c.WindDirection10m)}".TrimEnd() : "—";

            // The first hourly entry stands in for the current hour.
            WeatherHourly? hourly = data.Hourly;
            RainChanceText = First(hourly?.PrecipitationProbability) is { } rain ? $"{rain:0}%" : "—";
            UvText = First(hourly?.UvIndex) is { } uv ? uv.ToString("0", inv) : "—";
            DewPointText = First(hourly?.DewPoint2m) is { } dew ? FormatTemp(dew) : "—";
            // 24140 metres shows as "24 km", and 800 as "800 m".
            VisibilityText = First(hourly?.Visibility) is { } metres
                ? metres >= 1000 ? (metres / 1000).ToString("0", inv) + " km" : $"{metres:0} m"
                : "—";

            // Cleared before the ShowHourly check, so turning the option off empties the list on
            // the next refresh.
            _hourly.Clear();
            if (Options.ShowHourly && hourly?.Time is { } times && hourly.Temperature2m is { } temps)
            {
                // Takes at most six hours and stops at the shorter of the time and temperature
                // arrays. Hours without a temperature are skipped and do not count toward the six.
                for (int i = 0; i < times.Count && i < temps.Count && _hourly.Count < 6; i++)
                {
                    if (temps[i] is not double t)
                    {
                        continue;
                    }

                    // Hourly icons always use the day set, since no night flag is passed.
                    string icon = WeatherCode.Describe(At(hourly.WeatherCode, i)).Icon;
                    string rainText = At(hourly.PrecipitationProbability, i) is { } p ? $"{p:0}%" : string.Empty;
                    _hourly.Add(new HourlyItem(ShortHourLabel(times[i]), FormatTemp(t, decimals: false), icon, rainText));
                }
            }

            // "Today" card: the daily arrays' first entry is today.
            var daily = data.Daily;
            // Falls back to the current weather code when the daily code is missing.
            var (todayLabel, todayIcon) = WeatherCode.Describe(First(daily?.WeatherCode) is { } tc ? tc : c.WeatherCode);
            TodayIcon = todayIcon;
            TodayPrecipText = First(daily?.PrecipitationMax) is { } todayRain ? $"{todayRain:0}%" : string.Empty;
            TodayRangeText = First(daily?.TemperatureMin) is { } todayMin && First(daily?.TemperatureMax) is { } todayMaxTemp
                ? FormatTemp(todayMin, decimals: false) + "  " + FormatTemp(todayMaxTemp, decimals: false)
                : string.Empty;
            // Thresholds apply to today's highest rain chance: 60% adds "Rain likely today.", 30%
            // adds "Possible rain later.", and 10% adds nothing after the label.
            TodaySummary = First(daily?.PrecipitationMax) is { } rainMax && rainMax >= 50 ? todayLabel + ". Rain likely today."
                : First(daily?.PrecipitationMax) is { } rainSome && rainSome >= 20 ? todayLabel + ". Possible rain later."
                : todayLabel + ".";

            _days.Clear();
            if (daily?.Time is { } dayTimes)
            {
                // Allows between 1 and 6 days. The loop starts at index 1 because index 0 is
                // today, already shown on the today card.
                int dayCount = Math.Clamp(Options.DailyDays, 1, 6);
                for (int i = 1; i < dayTimes.Count && _days.Count < dayCount; i++)
                {
                    // Open-Meteo returns dates like "2026-07-17"; show the weekday only.
                    string weekday = DateTime.TryParse(dayTimes[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
                        ? day.ToString("ddd", CultureInfo.InvariantCulture)
                        : dayTimes[i];
                    // Missing codes give the fallback icon, and missing temperatures give "—".
                    string icon = WeatherCode.Describe(At(daily.WeatherCode, i)).Icon;
                    string max = At(daily.TemperatureMax, i) is { } hi ? FormatTemp(hi, decimals: false) : "—";
                    string min = At(daily.TemperatureMin, i) is { } lo ? FormatTemp(lo, decimals: false) : "—";
                    _days.Add(new DayItem(weekday, icon, max, min));
                }
            }

            // ShowDays depends on _days.Count, which the collection's own change events do not
            // report for this property.
            OnPropertyChanged(nameof(ShowDays));
            // Awaited inside the try, but it catches its own errors, so an air quality failure
            // only blanks AirText.
            await RefreshAirQualityAsync();
            // Shows the local clock time of the last successful fetch.
            UpdatedText = $"Updated {DateTime.Now:HH:mm}";

            // A completed fetch puts the cadence back to the configured one.
            _refreshTimer.Interval = RefreshInterval();
        }
        catch (Exception)
        {
            // Offline or rate-limited: show that rather than sitting on "Loading…".
            UpdatedText = "Offline — retrying";
            // Before any success, replace "Loading…"; after one, keep the last conditions visible.
            if (!HasData)
            {
                ConditionText = "Offline";
            }

            // Retries in two minutes regardless of RefreshMinutes; the next successful fetch
            // restores the configured interval.
            _refreshTimer.Interval = TimeSpan.FromMinutes(2);
        }
        finally
        {
            // Cleared before the queued rerun starts; otherwise that call would see the flag,
            // queue itself again and return.
            _refreshing = false;
            if (_refreshAgain)
            {
                _refreshAgain = false;
                // At most one rerun is queued, however many refreshes were asked for during the
                // fetch.
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>Air quality is a separate endpoint in Open-Meteo and fails independently of the weather.</summary>
    private async Task RefreshAirQualityAsync()
    {
        try
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Uses the same stored coordinates as the forecast just fetched.
            string url = "https://air-quality-api.open-meteo.com/v1/air-quality"
                + "?latitude=" + Options.Latitude.ToString(inv)
                + "&longitude=" + Options.Longitude.ToString(inv)
                + "&current=us_aqi,pm2_5&timezone=auto";
            string json = await Http.GetStringAsync(url);
            AirQualityResponse? data = JsonSerializer.Deserialize<AirQualityResponse>(json, JsonDefaults.Options);
            double? aqi = data?.Current?.UsAqi;
            // For example, 42 shows as "42 · Good"; a missing value shows "—".
            AirText = aqi.HasValue ? $"{aqi.Value:0} · {AqiLabel(aqi.Value)}" : "—";
        }
        catch
        {
            // Any failure, including a timeout, just blanks the reading.
            AirText = "—";
        }
    }

    /// <summary>
    /// US AQI bands with inclusive upper bounds: 50 is Good, 51 Moderate, 151 Unhealthy, and
    /// anything above 300 Hazardous.
    /// </summary>
    private static string AqiLabel(double aqi) => aqi switch
    {
        <= 50 => "Good",
        <= 100 => "Moderate",
        <= 150 => "Unhealthy for sensitive groups",
        <= 200 => "Unhealthy",
        <= 300 => "Very unhealthy",
        _ => "Hazardous",
    };

    /// <summary>
    /// Returns null for a null or empty list; otherwise returns the first entry, which may itself
    /// be null.
    /// </summary>
    private static double? First(List<double?>? values) => values is { Count: > 0 } ? values[0] : null;

    /// <summary>
    /// Returns null when the list is missing or too short, so parallel arrays of different lengths
    /// never throw here.
    /// </summary>
    private static double? At(List<double?>? values, int index) => values is not null && index < values.Count ? values[index] : null;

    /// <summary>The wind direction is <i>from</i>, so the arrow points the way the wind is blowing instead.</summary>
    private static string Arrow(double? degrees)
    {
        if (degrees is null)
        {
            return string.Empty;
        }

        // Normalises the angle into 0–360, then rounds to the nearest 45 degree sector; the final
        // % 8 maps 360 back to 0. For example, 350 gives 7.78, which rounds to 8 and wraps to 0
        // (down arrow); -45 becomes 315, which is sector 7.
        int index = (int)Math.Round(((degrees.Value % 360 + 360) % 360) / 45) % 8;
        return Compass[index];
    }

    /// <summary>
    /// Converts only when UseFahrenheit is set, so 20 °C becomes "68.0°". No unit letter is shown,
    /// and decimals: false rounds to whole degrees.
    /// </summary>
    private string FormatTemp(double celsius, bool decimals = true)
    {
        double value = Options.UseFahrenheit ? celsius * 1.8 + 32 : celsius;
        return value.ToString(decimals ? "0.0" : "0", CultureInfo.InvariantCulture) + "°";
    }

    /// <summary>Open-Meteo hourly times are ISO strings like "2026-07-17T18:00"; show just HH:mm.</summary>
    private static string ShortHourLabel(string isoTime) =>
        DateTime.TryParse(isoTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t)
            ? t.ToString("HH:mm", CultureInfo.InvariantCulture)
            : isoTime;
}
