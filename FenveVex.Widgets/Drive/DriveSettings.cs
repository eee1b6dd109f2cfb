/*
 * User-editable options for the storage widget. Each property carries a Setting attribute that
 * gives its label, group, order, range, unit and help text.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Drive;

public sealed class DriveSettings : WidgetSettings
{
    /// <summary>
    /// Empty or whitespace means all drives. A name that matches no reported drive also falls back
    /// to showing all drives.
    /// </summary>
    [Setting("Drives", Group = "Source", Order = 0,
        OptionsSource = "drives", Description = "Show every drive, or just one.")]
    public string PreferredDrive { get; set; }

    [Setting("All drives", Hidden = true)]
    public bool ShowAllDrives { get; set; } = true;

    [Setting("Drive list", Group = "Sections", Order = 10)]
    public bool ShowDrives { get; set; } = true;

    [Setting("Read / write activity", Group = "Sections", Order = 11)]
    public bool ShowActivity { get; set; } = true;

    /// <summary>
    /// The view model compares each drive's free share, in percent, against this value to set the
    /// drive's low flag.
    /// </summary>
    [Setting("Low space warning below", Group = "Alerts", Order = 20,
        Min = 1, Max = 50, Step = 1, Unit = "% free",
        Description = "Rings turn red when a drive gets this full.")]
    public int LowSpacePercent { get; set; } = 10;

    /// <summary>
    /// The view model clamps this to 30–900 entries when it builds its buffers.
    /// </summary>
    [Setting("Graph time span", Group = "Graph", Order = 30,
        Min = 30, Max = 300, Step = 10, Unit = "s",
        Description = "How far back the graph goes (one bar per second at the default refresh rate).")]
    public int HistoryCapacity { get; set; } = 90;
}
