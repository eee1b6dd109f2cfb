/*
 * Shows the current time in each configured zone, refreshed by its own half-second dispatcher
 * timer. The constructor builds two parallel lists in the same order: zone IDs, and the display
 * rows bound to the view. Each tick converts one UTC instant into every zone and writes the
 * formatted text into the matching row, whose property change updates the view. The timer starts
 * on activation and stops on dispose.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using FenveVex.Core.Mvvm;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Timezone;

public sealed class TimezoneViewModel : WidgetViewModel
{
    private readonly DispatcherTimer _timer;
    private readonly ObservableCollection<ZoneTime> _zones = new();
    private readonly List<string> _zoneIds = new();

    private static readonly string[] FallbackZones =
    {
        "UTC", "Eastern Standard Time", "Central European Standard Time", "Tokyo Standard Time",
    };

    public TimezoneViewModel(IThreadMarshaller marshaller, TimezoneSettings settings)
        : base(marshaller, settings)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Refresh();

        // A null or empty configured list falls back to four zones. Both lists are built once
        // here; nothing in this class rebuilds them when settings change.
        var ids = settings.TimeZoneIds is { Count: > 0 } ? settings.TimeZoneIds : FallbackZones.ToList();
        foreach (var id in ids)
        {
            _zoneIds.Add(id);
            _zones.Add(new ZoneTime(ConvertLabel(id)));
        }
    }

    public TimezoneSettings Options => (TimezoneSettings)Settings;
    public override string Title => "World Clock";
    public ObservableCollection<ZoneTime> Zones => _zones;

    protected override void OnActivated()
    {
        Refresh();
        _timer.Start();
    }

    protected override void OnDispose() => _timer.Stop();

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Driven by its own timer; the shared snapshot cadence is too slow for a seconds display.
    }

    private void Refresh()
    {
        DateTime utcNow = DateTime.UtcNow;
        // The format is read on every tick, so changing ShowSeconds takes effect within half a
        // second.
        string format = Options.ShowSeconds ? "HH:mm:ss" : "HH:mm";

        for (int i = 0; i < _zones.Count && i < _zoneIds.Count; i++)
        {
            ZoneTime zone = _zones[i];
            // An unknown or corrupt ID only blanks its own row to "—"; the other zones still
            // update.
            try
            {
                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(_zoneIds[i]);
                zone.Time = TimeZoneInfo.ConvertTimeFromUtc(utcNow, tz).ToString(format);
            }
            catch (TimeZoneNotFoundException)
            {
                zone.Time = "—";
            }
            catch (InvalidTimeZoneException)
            {
                zone.Time = "—";
            }
        }
    }

    /// <summary>
    /// Keeps the part after the first slash and turns underscores into spaces, so
    /// "America/Argentina/Buenos_Aires" becomes "Argentina/Buenos Aires". An ID without a slash,
    /// such as "Tokyo Standard Time", is shown unchanged.
    /// </summary>
    private static string ConvertLabel(string timeZoneId)
    {
        int slash = timeZoneId.IndexOf('/');
        return slash < 0 ? timeZoneId : timeZoneId[(slash + 1)..].Replace('_', ' ');
    }
}

public sealed class ZoneTime(string label) : ObservableObject
{
    /// <summary>
    /// Rows show "—" until the first refresh fills them.
    /// </summary>
    private string _time = "—";

    public string Label { get; } = label;

    public string Time { get => _time; set => SetProperty(ref _time, value); }
}
