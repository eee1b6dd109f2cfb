/*
 * Window-management contract keyed by the Guid that CreateWindow returns. Later calls use that id
 * to close the window, look up its host, or change its z-order, layer, click-through, opacity,
 * theme or position.
 */
using FenveVex.SDK.Hosting;
using FenveVex.SDK.Widgets;

namespace FenveVex.SDK.WindowManagement;

public interface IWidgetWindowService
{
    Guid CreateWindow(WidgetInstance instance, WidgetPlacementSpec placement);

    void Close(Guid windowId);

    bool TryGetHost(Guid windowId, out IWidgetHost? host);

    void BringToFront(Guid windowId);

    void SetAlwaysOnTop(Guid windowId, bool alwaysOnTop);

    void SetLayer(Guid windowId, string layer);

    void SetClickThrough(Guid windowId, bool clickThrough);

    void SetOpacity(Guid windowId, double opacity);

    void SetTheme(Guid windowId, string theme);
    void MoveTo(Guid windowId, double x, double y);
}
