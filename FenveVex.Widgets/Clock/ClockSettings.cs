/*
 * Defines the clock widget's saved options, which ClockViewModel reads on every tick to choose the
 * time format, seconds, date and calendar layout.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Clock;

/// <summary>
/// Persisted settings for the clock widget.
/// </summary>
public sealed class ClockSettings : WidgetSettings
{
    /// <summary>
    /// Order is 2 here while Seconds is 1, so Order values do not follow declaration order.
    /// </summary>
    [FenveVex.SDK.Widgets.Setting("24-hour time", Group = "Clock", Order = 2)]
    public bool Use24Hour { get; set; }

    [FenveVex.SDK.Widgets.Setting("Seconds", Group = "Clock", Order = 1)]
    public bool ShowSeconds { get; set; } = true;

    [FenveVex.SDK.Widgets.Setting("Date", Group = "Clock", Order = 3)]
    public bool ShowDate { get; set; } = true;

    [FenveVex.SDK.Widgets.Setting("Month calendar", Group = "Calendar", Order = 10)]
    public bool ShowCalendar { get; set; } = true;

    [FenveVex.SDK.Widgets.Setting("Week starts Monday", Group = "Calendar", Order = 11)]
    public bool WeekStartsMonday { get; set; } = true;

    /// <summary>
    /// A non-blank value replaces the built format; on a FormatException the clock shows the
    /// short-time pattern "t", and seconds are never shown separately.
    /// </summary>
    [FenveVex.SDK.Widgets.Setting("Custom time format", Group = "Advanced", Order = 20,
        Description = ".NET format string, e.g. HH:mm:ss. Leave empty for automatic.")]
    public string? FormatOverride { get; set; }
}
