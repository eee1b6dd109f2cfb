using System.Runtime.InteropServices;
using System.Windows;

namespace FenveVex.Theming.Native;

/// <summary>
/// Enumerates the physical displays and converts each rectangle from device
/// pixels into the device‑independent space this app works in, so that the
/// "another display" choice resolves to a real monitor.
/// </summary>
public static class MonitorGeometry {
    /// <summary>
    /// Every display, in <c>EnumDisplayMonitors</c> order. An empty list only on the
    /// unusual occasion the enumeration fails — callers treat that as "just the primary".
    /// </summary>
    public static IReadOnlyList<MonitorDescriptor> EnumerateMonitors() {
        List<MonitorDescriptor> list = [];

        // Model names and stable identities, keyed by GDI device name.
        var names = DisplayNames.ByGdiDeviceName();

        // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete when
        // the call returns.
        NativeMethods.EnumDisplayMonitors(nint.Zero, nint.Zero, (hMonitor, _, __, ___) => {
            try {
                // cbSize must carry the size of the extended structure so that GetMonitorInfoW
                // fills in szDevice as well.
                NativeMethods.MONITORINFOEXW info = new() {
                    cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFOEXW>(),
                    szDevice = string.Empty
                };
                if (NativeMethods.GetMonitorInfoW(hMonitor, ref info)) {
                    // 96 DPI is 100% scaling, where DIPs and device pixels coincide.
                    int dpiX = 96, dpiY = 96;
                    // Prefer the per-monitor effective DPI; fall back to 96 DPI when
                    // it isn't available.
                    if (NativeMethods.GetDpiForMonitor(hMonitor, 0,
                                                      out int dx, out int dy) == 0
                        && dx > 0 && dy > 0) {
                        dpiX = dx;
                        dpiY = dy;
                    }

                    // The index is the display's position in enumeration order.
                    int index = list.Count;
                    list.Add(new MonitorDescriptor(
                        index,
                        info.szDevice,
                        ToDip(info.rcMonitor, dpiX, dpiY),
                        ToDip(info.rcWork, dpiX, dpiY),
                        dpiX,
                        dpiY,
                        (info.dwFlags & 1u) != 0) {
                        Number = DisplayNumber(info.szDevice) ?? index + 1,
                        FriendlyName = names.TryGetValue(info.szDevice, out var n) ? n.Friendly : string.Empty,
                        DeviceId     = names.TryGetValue(info.szDevice, out n) && n.Monitor.Length > 0
                            ? n.Monitor : info.szDevice });
                }
            } catch {
                // One bad handle shouldn't sink the rest — keep going so the caller
                // still sees every other display.
            }
            // Returning true asks for the next monitor, so enumeration continues even after a
            // failed handle.
            return true;
        }, nint.Zero);

        return list;
    }

    /// <summary>
    /// The primary display's work area, in DIPs — where windows that have no reason to
    /// open elsewhere belong. Falls back to a sensible default when enumeration yields
    /// nothing.
    /// </summary>
    public static Rect PrimaryWorkAreaDip() {
        foreach (var m in EnumerateMonitors()) {
            if (m.IsPrimary) return m.WorkAreaDip;
        }
        // This default applies only when no display reports itself primary, such as when
        // enumeration returned nothing.
        return new Rect(0, 0, 1280, 800);
    }

    /// <summary>
    /// The display that contains the given point, or <c>null</c> when the point sits
    /// outside every display.
    /// </summary>
    public static MonitorDescriptor? MonitorAt(Point point) {
        foreach (var m in EnumerateMonitors()) {
            if (m.BoundsDip.Contains(point)) return m;
        }
        return null;
    }

    /// <summary>
    /// The work area of the display a window belongs on: the one holding
    /// <paramref name="point"/> when there is one, otherwise the configured display's
    /// work area, otherwise the primary display's.
    /// </summary>
    public static Rect WorkAreaFor(Point point, int screenNumber) {
        var monitors = EnumerateMonitors();
        foreach (var m in monitors) {
            if (m.BoundsDip.Contains(point)) return m.WorkAreaDip;
        }
        var chosen = FindByNumber(monitors, screenNumber);
        // Reached only when the point lies outside every display, for example a saved position on
        // a monitor that is now unplugged.
        return chosen?.WorkAreaDip ?? PrimaryWorkAreaDip();
    }

    /// <summary>
    /// The work area of the configured display, for windows positioned relative to a
    /// particular monitor rather than to a point. Falls back to the primary display.
    /// </summary>
    public static Rect WorkAreaOf(int screenNumber) =>
        FindByNumber(EnumerateMonitors(), screenNumber)?.WorkAreaDip ?? PrimaryWorkAreaDip();

    /// <summary>
    /// The display with the given stable identity, or null when none is connected.
    /// A match is exact (ignoring case), so a binding can only ever mean the monitor
    /// it was made against.
    /// </summary>
    public static MonitorDescriptor? FindById(string? deviceId) =>
        string.IsNullOrEmpty(deviceId) ? null
            : EnumerateMonitors().FirstOrDefault(m =>
                  string.Equals(m.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The work area of the display with the given identity, when connected.
    /// Unmatchable (unplugged, or no stored id to match by) falls back to the primary
    /// display.
    /// </summary>
    public static Rect WorkAreaOfId(string? deviceId) =>
        FindById(deviceId)?.WorkAreaDip ?? PrimaryWorkAreaDip();

    /// <summary>
    /// Whether the display with the given identity is the primary one. Unmatchable
    /// identities read as primary too.
    /// </summary>
    public static bool IsMainScreen(string? deviceId) =>
        FindById(deviceId) is not { } m || m.IsPrimary;

    /// <summary>
    /// Each connected display, ordered left to right and then top to bottom, labelled
    /// the way the rest of the app names monitors — <c>Middle · BENQ GW2780L · 2560 × 1440 · main</c>.
    /// The label is where a monitor sits, what it's called and its pixel resolution,
    /// so a list of them tells you which one you're picking. Identical labels get a
    /// running number appended.
    /// </summary>
    public static IReadOnlyList<(MonitorDescriptor Monitor, string Label)> DescribeMonitors() {
        var all = EnumerateMonitors();
        List<(MonitorDescriptor Monitor, string Label)> rows = [];
        // Rows are ordered left to right, then top to bottom. Each position is re-enumerated on
        // every call, so the order follows the current layout.
        foreach (var m in all.OrderBy(x => x.BoundsDip.Left).ThenBy(x => x.BoundsDip.Top)) {
            List<string> parts = [];
            string place = PlaceOf(m, all);
            if (place.Length > 0) parts.Add(place);
            if (!string.IsNullOrWhiteSpace(m.FriendlyName)) parts.Add(m.FriendlyName);
            parts.Add($"{m.PixelWidth} × {m.PixelHeight}");
            if (m.IsPrimary) parts.Add("main");
            rows.Add((m, string.Join(" · ", parts)));
        }

        // A monitor with no identifying model has nothing but its size to tell it by,
        // and two such displays produce the same label.
        var duplicated = rows.GroupBy(l => l.Label).Where(g => g.Count() > 1).ToList();
        foreach (var group in duplicated) {
            int n = 1;
            foreach (var m in group.ToList()) {
                // Tuple equality finds the first row still carrying the shared label. Once it is
                // rewritten with its suffix, the next IndexOf lands on the following duplicate, so
                // each row gets its own running number.
                int at = rows.IndexOf(m);
                rows[at] = (m.Monitor, $"{m.Label} ({n++})");
            }
        }
        return rows;
    }

    /// <summary>
    /// Where a monitor sits among the others: its column in left‑to‑right order —
    /// <c>Left</c>, <c>Right</c>, <c>Middle</c> when there are three columns, or
    /// <c>Middle N</c> otherwise — followed, when its column holds more than one
    /// monitor, by <c>top</c>/<c>centre</c>/<c>bottom</c>. Empty for a single display.
    /// </summary>
    static string PlaceOf(MonitorDescriptor m, IReadOnlyList<MonitorDescriptor> all) {
        // A lone display has no position worth naming.
        if (all.Count < 2) return string.Empty;

        // Columns: monitors whose horizontal extents overlap (by more than half the
        // narrower one's width) belong to the same column.
        List<List<MonitorDescriptor>> columns = [];
        foreach (var screen in all.OrderBy(x => x.BoundsDip.Left)) {
            // Screens are visited left to right and join the first column with any member they
            // overlap. Columns therefore come out ordered by their leftmost screen, which is what
            // the Left/Right naming relies on.
            var column = columns.FirstOrDefault(c => c.Any(o => XOverlap(o.BoundsDip, screen.BoundsDip)));
            if (column is null) columns.Add([screen]);
            else column.Add(screen);
        }

        int at = columns.FindIndex(c => c.Contains(m));
        // Arm order matters: the first and last columns are taken before the count of 3 is
        // checked, so with three columns only the inner one reads "Middle". With four or more
        // columns, inner columns use their zero-based column index: Left, Middle 1, Middle 2,
        // Right.
        string horizontal = columns.Count switch {
            1 => string.Empty,
            _ when at == 0                 => "Left",
            _ when at == columns.Count - 1 => "Right",
            3                              => "Middle",
            _                              => $"Middle {at}"
        };
        string vertical = string.Empty;
        var ownColumn = columns[at];
        if (ownColumn.Count > 1) {
            var stacked = ownColumn.OrderBy(x => x.BoundsDip.Top).ToList();
            // Rows within a column are ranked by their top edge. Any row that is neither first nor
            // last reads "centre".
            int row = stacked.IndexOf(m);
            vertical = row == 0 ? "top" : row == stacked.Count - 1 ? "bottom" : "centre";
        }
        var place = $"{horizontal} {vertical}".Trim();
        // With a single column the horizontal part is empty and the vertical word leads, so "top"
        // is capitalised to "Top".
        return place.Length > 0 ? char.ToUpperInvariant(place[0]) + place[1..] : place;
    }

    /// <summary>
    /// The display whose number is <paramref name="number"/>, or null when none matches
    /// or the number isn't positive. Displays whose device names don't parse carry
    /// their enumeration position plus one as their number.
    /// </summary>
    static MonitorDescriptor? FindByNumber(IReadOnlyList<MonitorDescriptor> monitors, int number) {
        // Zero and negative numbers never match, so callers fall back to the primary display.
        if (number <= 0) return null;
        return monitors.FirstOrDefault(m => m.Number == number);
    }

    /// <summary>
    /// The display number at the end of a GDI device name: the trailing run of
    /// digits (<c>\\.\DISPLAY2</c> -> 2), or null when there is none or it isn't positive.
    /// </summary>
    static int? DisplayNumber(string deviceName) {
        if (string.IsNullOrEmpty(deviceName)) return null;
        int end = deviceName.Length;
        while (end > 0 && char.IsDigit(deviceName[end - 1])) end--;
        // No trailing digits leaves end at the full length, so there is nothing to parse.
        if (end >= deviceName.Length) return null;
        return int.TryParse(deviceName.AsSpan(end), out int n) && n > 0 ? n : null;
    }

    /// <summary>
    /// Clamps a rectangle (typically a window's bounds) so that it lies within
    /// <paramref name="workArea"/>. The rectangle is moved, and shrunk only when it is
    /// larger than the work area.
    /// </summary>
    public static Rect ClampToWorkArea(Rect rect, Rect workArea) {
        double x = rect.X;
        double y = rect.Y;
        // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws when
        // max < min. For a 2000‑wide window in a 0–1920 work area, the bound becomes max(0, -80) =
        // 0 and x pins to the left edge.
        x = Math.Clamp(x, workArea.Left, Math.Max(workArea.Left, workArea.Right - rect.Width));
        y = Math.Clamp(y, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - rect.Height));

        // If the rect is larger than the work area, shrink it.
        double w = Math.Min(rect.Width, workArea.Width);
        // The shrink happens after the move, so an oversized rect is pinned to the left/top edge
        // and then cut to the work area's size.
        double h = Math.Min(rect.Height, workArea.Height);

        return new Rect(x, y, w, h);
    }

    private static Rect ToDip(NativeMethods.RECT r, int dpiX, int dpiY) {
        // Device pixels divided by the scale factor. At 144 DPI (150%), a 3840‑pixel‑wide monitor
        // becomes 3840 × 96/144 = 2560 DIPs. The DPI is never zero here, since only positive
        // GetDpiForMonitor results replace the 96 default.
        double scaleX = 96d / dpiX;
        double scaleY = 96d / dpiY;
        return new Rect(r.Left * scaleX, r.Top * scaleY,
                        (r.Right - r.Left) * scaleX, (r.Bottom - r.Top) * scaleY);
    }

    /// <summary>
    /// True when two rectangles' horizontal extents overlap by more than half the
    /// narrower one's width.
    /// </summary>
    internal static bool XOverlap(Rect a, Rect b) =>
        Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > Math.Min(a.Width, b.Width) * 0.5;
}
