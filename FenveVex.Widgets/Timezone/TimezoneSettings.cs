/*
 * Holds the world clock's options: a default list of five time zone IDs to show, and whether times
 * include seconds.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Timezone;

public sealed class TimezoneSettings : WidgetSettings
{
    public List<string> TimeZoneIds { get; set; } = new()
    {
        "UTC",
        "Eastern Standard Time",
        "Central European Standard Time",
        "Tokyo Standard Time",
        "Pacific Standard Time",
    };

    public bool ShowSeconds { get; set; }
}
