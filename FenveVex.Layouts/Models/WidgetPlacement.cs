namespace FenveVex.Layouts.Models;

/// <summary>Where a widget instance sits and how it is presented.</summary>
public sealed class WidgetPlacement
{
    /// <summary>
    /// Defaults to docked, but presets override this with false; a JSON file without this field
    /// deserializes as docked.
    /// </summary>
    public bool Docked { get; set; } = true;
    public bool Hidden { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Defaults of 320 by 200 apply to any item whose size is not stored.
    /// </summary>
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 200;
    public double Opacity { get; set; } = 1.0;
    public bool AlwaysOnTop { get; set; }
    public string? Layer { get; set; }
    public bool AutoPlace { get; set; }
    public bool ManuallyPositioned { get; set; }
    public bool ClickThrough { get; set; }
    public bool SnapToGrid { get; set; } = true;
    public int MonitorIndex { get; set; }
    public string? MonitorDeviceId { get; set; }
    public double MonitorOffsetX { get; set; }
    public double MonitorOffsetY { get; set; }
    /// <summary>
    /// Zero is the unset value; it is stored and copied, but nothing reads it to size a window.
    /// </summary>
    public double HeightLimit { get; set; }
    public string? Theme { get; set; }
    public bool LargeSize { get; set; }
}
