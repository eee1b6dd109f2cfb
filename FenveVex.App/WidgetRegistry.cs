/*
 * Builds a case-insensitive map from id to widget once, by creating one instance of each concrete
 * IWidget type in the assembly that holds ClockWidget, and serves lists and lookups from that map.
 */
using FenveVex.Core.Diagnostics;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Clock;

namespace FenveVex.App;

/// <summary>
/// Discovers the IWidget implementations shipped with the built-in widgets assembly.
/// </summary>
public sealed class WidgetRegistry : IWidgetRegistry
{
    private readonly Dictionary<string, IWidget> _widgets = new(StringComparer.OrdinalIgnoreCase);

    public WidgetRegistry()
    {
        foreach (var type in typeof(ClockWidget).Assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsInterface || !typeof(IWidget).IsAssignableFrom(type)) continue;

            try
            {
                // A type without a public parameterless constructor throws here and is logged and
                // skipped; a blank Id skips the widget, and a repeated Id, compared ignoring case,
                // replaces the earlier instance.
                var widget = (IWidget)Activator.CreateInstance(type)!;
                if (string.IsNullOrWhiteSpace(widget.Id)) continue;
                _widgets[widget.Id] = widget;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to instantiate widget " + type.FullName, ex);
            }
        }

        Log.Info($"Registered {_widgets.Count} widgets: {string.Join(", ", _widgets.Keys.OrderBy(k => k))}");
    }

    /// <summary>
    /// Each call builds a new array of the same shared instances; All and Categories sort,
    /// ByCategory keeps map order, and Categories keeps the first spelling seen for each category.
    /// </summary>
    public IReadOnlyList<IWidget> All => _widgets.Values.OrderBy(w => w.DisplayName).ToArray();
    public IReadOnlyList<IWidget> ByCategory(string category) =>
        _widgets.Values.Where(w => w.Category.Equals(category, StringComparison.OrdinalIgnoreCase)).ToArray();
    public IWidget? Find(string id) => _widgets.GetValueOrDefault(id);
    public IReadOnlyList<string> Categories => _widgets.Values.Select(w => w.Category).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToArray();
}
