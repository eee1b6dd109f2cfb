/*
 * Declares lookup of widgets as a whole list, by category or by id, plus category names.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.App;

public interface IWidgetRegistry
{
    IReadOnlyList<IWidget> All { get; }
    IReadOnlyList<IWidget> ByCategory(string category);
    IWidget? Find(string id);
    IReadOnlyList<string> Categories { get; }
}
