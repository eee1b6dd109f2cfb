/*
 * Class-level attribute that carries a widget's id and display name. Description defaults to empty
 * and Category to System, and subclasses do not inherit the attribute.
 */
namespace FenveVex.SDK.Widgets;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class WidgetAttribute : Attribute
{
    public WidgetAttribute(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string Description { get; set; } = string.Empty;

    public string Category { get; set; } = WidgetCategories.System;
}
