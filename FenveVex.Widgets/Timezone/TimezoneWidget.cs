/*
 * Defines the world clock widget: its id, name, description and category, plus two factory
 * overrides that build a view model from the service provider's marshaller and the settings, and a
 * new view.
 */
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Timezone;

/// <summary>
/// The attribute's id, name and category repeat the overrides below, so keep them in step.
/// </summary>
[Widget("timezone", "World Clock", Description = "Current time in several time zones", Category = WidgetCategories.Time)]
public sealed class TimezoneWidget : WidgetBase<TimezoneSettings, TimezoneViewModel>
{
    public override string Id => "timezone";
    public override string DisplayName => "World Clock";
    /// <summary>
    /// Unlike the other overrides, this text does not match the attribute's Description, which
    /// omits the word configurable.
    /// </summary>
    public override string Description => "Current time in several configurable time zones";
    public override string Category => WidgetCategories.Time;

    /// <summary>
    /// Each call creates a new view model from the resolved marshaller and the given settings.
    /// </summary>
    protected override TimezoneViewModel CreateViewModel(IServiceProvider services, TimezoneSettings settings) =>
        new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(TimezoneViewModel viewModel) => new TimezoneView();
}
