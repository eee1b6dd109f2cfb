/*
 * Creates widget windows through dependency injection, keys each by a freshly generated id and
 * records which window currently belongs to each widget instance. Every per-window operation looks
 * the id up first and quietly does nothing for unknown or already closed ids. A window's Closed
 * handler removes its entry and drops the instance mapping only when it still points at that
 * window.
 */
using FenveVex.SDK.Hosting;
using FenveVex.SDK.WindowManagement;
using FenveVex.SDK.Widgets;
using FenveVex.Theming.Native;
using Microsoft.Extensions.DependencyInjection;

namespace FenveVex.App;

public sealed class WidgetWindowService : IWidgetWindowService
{
    private readonly IServiceProvider _services;
    private readonly Dictionary<Guid, WidgetWindow> _windows = new();
    private readonly Dictionary<Guid, Guid> _instanceToWindow = new();

    public WidgetWindowService(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public Guid CreateWindow(WidgetInstance instance, WidgetPlacementSpec placement)
    {
        // ActivatorUtilities takes instance and placement as explicit arguments and resolves any
        // other WidgetWindow constructor parameters from the provider.
        var window = ActivatorUtilities.CreateInstance<WidgetWindow>(_services, instance, placement);
        var windowId = Guid.NewGuid();

        _windows[windowId] = window;
        // A second window for the same instance overwrites this mapping, while the earlier window
        // stays in _windows until it closes.
        _instanceToWindow[instance.Id] = windowId;

        window.Closed += (_, _) =>
        {
            _windows.Remove(windowId);
            // A newer window for the same instance keeps its mapping.
            if (_instanceToWindow.TryGetValue(instance.Id, out var current) && current == windowId)
                _instanceToWindow.Remove(instance.Id);
        };

        window.Show();
        return windowId;
    }

    public void Close(Guid windowId)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.Close();
    }

    /// <summary>
    /// The window itself is handed out as the host, so callers act on the live window until it
    /// closes.
    /// </summary>
    public bool TryGetHost(Guid windowId, out IWidgetHost? host)
    {
        if (_windows.TryGetValue(windowId, out var window))
        {
            host = window;
            return true;
        }
        host = null;
        return false;
    }

    public void BringToFront(Guid windowId)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.Activate();
    }

    public void SetAlwaysOnTop(Guid windowId, bool alwaysOnTop)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.SetAlwaysOnTop(alwaysOnTop);
    }

    public void SetLayer(Guid windowId, string layer)
    {
        if (_windows.TryGetValue(windowId, out var window))
        {
            // WindowLayer.Normal is passed to Parse as the default layer.
            var parsed = WindowLayerHelper.Parse(layer, WindowLayer.Normal);
            window.SetLayer(parsed);
        }
    }

    public void SetClickThrough(Guid windowId, bool clickThrough)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.SetClickThrough(clickThrough);
    }

    public void SetTheme(Guid windowId, string? theme)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.SetWidgetTheme(theme);
    }

    public void SetOpacity(Guid windowId, double opacity)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.SetWindowOpacity(opacity);
    }

    public void MoveTo(Guid windowId, double x, double y)
    {
        if (_windows.TryGetValue(windowId, out var window))
            window.MoveTo(x, y);
    }

    public void CloseAll()
    {
        // ToArray snapshots the values because each Close can raise Closed, whose handler removes
        // from _windows; changing the live dictionary during enumeration would throw.
        foreach (var window in _windows.Values.ToArray())
            window.Close();
        // Clearing afterwards also drops entries whose Close did not raise Closed.
        _windows.Clear();
        _instanceToWindow.Clear();
    }
}
