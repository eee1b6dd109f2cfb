/*
 * Lowercase category keys; WidgetAttribute uses System when no category is given.
 */
namespace FenveVex.SDK.Widgets;

public static class WidgetCategories
{
    public const string Hardware = "hardware";
    public const string Time = "time";
    public const string Internet = "internet";
    public const string System = "system";
}
