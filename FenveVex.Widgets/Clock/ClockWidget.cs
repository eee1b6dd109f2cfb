/*
 * Registers the clock widget with the host, reporting the same id, name, description and category
 * as its Widget attribute. It builds each view model from the service provider's marshaller and
 * the widget's settings.
 */
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Clock;

/// <summary>
/// Desktop clock with an optional month calendar.
/// </summary>
[Widget("clock",
        "Date & Time",
        Description = "Clock with date and a month calendar",
        Category = WidgetCategories.Time)]
public sealed class ClockWidget : WidgetBase<ClockSettings, ClockViewModel>
{
    public override string Id => "clock";
    public override string DisplayName => "Date & Time";
    public override string Description => "Clock with date and a month calendar";
    public override string Category => WidgetCategories.Time;

    /// <summary>
    /// Passes in the same settings instance that the view model casts back to ClockSettings through
    /// its Options property.
    /// </summary>
    protected override ClockViewModel CreateViewModel(IServiceProvider services, ClockSettings settings) =>
        new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(ClockViewModel viewModel) => new ClockView();
}
