/*
 * Contract for a widget type: its identifying metadata, creating default settings, converting
 * settings to and from JSON, and building a WPF view for one placed instance.
 */
using System.Windows;

namespace FenveVex.SDK.Widgets;

public interface IWidget
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    string Category { get; }

    WidgetSettings CreateDefaultSettings();

    WidgetSettings DeserializeSettings(string json);

    string SerializeSettings(WidgetSettings settings);

    FrameworkElement CreateView(WidgetInstance instance);
}
