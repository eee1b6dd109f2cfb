/*
 * Registers the weather widget with the host through its attribute and overrides. It builds the
 * view model from the per-widget settings and the host's thread marshaller.
 */
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Weather;

[Widget(
    "weather",
    "Weather",
    Description = "Current conditions, air quality and forecast. Weather data by Open-Meteo.com",
    Category = WidgetCategories.Internet)]
public sealed class WeatherWidget : WidgetBase<WeatherSettings, WeatherViewModel>
{
    public override string Id => "weather";
    public override string DisplayName => "Weather";
    public override string Description =>
        "Current conditions, air quality, hourly and daily forecast. Weather data by Open-Meteo.com (CC BY 4.0).";
    public override string Category => WidgetCategories.Internet;

    /// <summary>
    /// The marshaller is taken from the host's service provider. The view model writes resolved
    /// coordinates back into this settings instance.
    /// </summary>
    protected override WeatherViewModel CreateViewModel(IServiceProvider services, WeatherSettings settings) =>
        new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(WeatherViewModel viewModel) => new WeatherView();
}
