namespace FenveVex.Layouts.Models;

/// <summary>A complete dashboard layout: the set of widgets and how they are placed.</summary>
public sealed class Layout
{
    /// <summary>Stable identifier (e.g. "default").</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Name also chooses the file name on disk, after Sanitize.
    /// </summary>
    public string Name { get; set; } = "Layout";

    /// <summary>Theme identifier for this layout (e.g. "dark" or "light").</summary>
    public string? Theme { get; set; }

    /// <summary>True when the layout was loaded from or saved to disk.</summary>
    public bool HasSavedState { get; set; }

    /// <summary>
    /// Clone copies each item and placement field by field, so a property added to LayoutItem or
    /// WidgetPlacement must also be added there, or it is lost on every load and activation.
    /// </summary>
    public List<LayoutItem> Items { get; set; } = [];

    /// <summary>Deep copy (items and placements cloned, not shared).</summary>
    public Layout Clone() => new()
    {
        Id = Id,
        Name = Name,
        Theme = Theme,
        HasSavedState = HasSavedState,
        Items = Items.Select(i => new LayoutItem
        {
            InstanceId = i.InstanceId,
            WidgetId = i.WidgetId,
            TitleOverride = i.TitleOverride,
            SettingsJson = i.SettingsJson,
            Placement = new WidgetPlacement
            {
                Docked = i.Placement.Docked,
                Hidden = i.Placement.Hidden,
                X = i.Placement.X,
                Y = i.Placement.Y,
                Width = i.Placement.Width,
                Height = i.Placement.Height,
                Opacity = i.Placement.Opacity,
                AlwaysOnTop = i.Placement.AlwaysOnTop,
                Layer = i.Placement.Layer,
                AutoPlace = i.Placement.AutoPlace,
                ManuallyPositioned = i.Placement.ManuallyPositioned,
                ClickThrough = i.Placement.ClickThrough,
                SnapToGrid = i.Placement.SnapToGrid,
                MonitorIndex = i.Placement.MonitorIndex,
                MonitorDeviceId = i.Placement.MonitorDeviceId,
                MonitorOffsetX = i.Placement.MonitorOffsetX,
                MonitorOffsetY = i.Placement.MonitorOffsetY,
                HeightLimit = i.Placement.HeightLimit,
                Theme = i.Placement.Theme,
                LargeSize = i.Placement.LargeSize
            }
        }).ToList()
    };
}
