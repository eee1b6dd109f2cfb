using System.Windows;

namespace FenveVex.Theming.Native;

/// <summary>
/// Immutable snapshot of one physical display: its index in
/// <c>EnumDisplayMonitors</c> order, the GDI device name, its virtual‑desktop
/// bounds and its work area (both in device‑independent pixels), and its effective
/// DPI. Produced by <see cref="MonitorGeometry"/>; consumed by anything that needs
/// to know which screens exist and how big they are.
/// </summary>
/// <param name="Index">Zero‑based position in the enumeration.</param>
/// <param name="DeviceName">GDI device name, e.g. <c>\\.\DISPLAY1</c>.</param>
/// <param name="BoundsDip">The whole display, excluding nothing.</param>
/// <param name="WorkAreaDip">The display minus the taskbar and docked widgets.</param>
/// <param name="DpiX">Effective horizontal DPI.</param>
/// <param name="DpiY">Effective vertical DPI.</param>
/// <param name="IsPrimary">Whether this is the display Windows treats as primary.</param>
public sealed record MonitorDescriptor(
    int Index,
    string DeviceName,
    Rect BoundsDip,
    Rect WorkAreaDip,
    int DpiX,
    int DpiY,
    bool IsPrimary)
{
    /// <summary>
    /// The number users naturally know a display by — <c>\\.\DISPLAY1</c> is display 1.
    /// Defaults to the enumeration position plus one.
    /// </summary>
    public int Number { get; init; } = Index + 1;

    /// <summary>
    /// The display's product name — "BENQ GW2780L" — when the monitor exports
    /// one. Empty otherwise.
    /// </summary>
    public string FriendlyName { get; init; } = string.Empty;

    /// <summary>
    /// A stable identity for this monitor. Defaults to the GDI device name when
    /// no better identity is known.
    /// </summary>
    public string DeviceId { get; init; } = DeviceName;

    /// <summary>Width in physical pixels (DIP width scaled by DPI).</summary>
    public int PixelWidth => (int)Math.Round(BoundsDip.Width * DpiX / 96d);

    /// <summary>Height in physical pixels (DIP height scaled by DPI).</summary>
    public int PixelHeight => (int)Math.Round(BoundsDip.Height * DpiY / 96d);
}
