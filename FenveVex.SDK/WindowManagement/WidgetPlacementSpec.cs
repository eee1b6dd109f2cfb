/*
 * Mutable placement request for a widget window. By default it is 280 by 160 at the origin, fully
 * opaque, snapped to grid, on monitor index 0, with no layer or theme.
 */
namespace FenveVex.SDK.WindowManagement;

public sealed class WidgetPlacementSpec
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 280;
    public double Height { get; set; } = 160;
    public bool AlwaysOnTop { get; set; }
    public string? Layer { get; set; }
    public double Opacity { get; set; } = 1.0;
    public bool ClickThrough { get; set; }
    public bool SnapToGrid { get; set; } = true;
    public int MonitorIndex { get; set; } = 0;
    /// <summary>
    /// The optional device id is kept alongside the numeric MonitorIndex; the monitor offsets and
    /// HeightLimit default to 0.
    /// </summary>
    public string? MonitorDeviceId { get; set; }

    public double MonitorOffsetX { get; set; }
    public double MonitorOffsetY { get; set; }
    public double HeightLimit { get; set; }
    public string? Theme { get; set; }
}
