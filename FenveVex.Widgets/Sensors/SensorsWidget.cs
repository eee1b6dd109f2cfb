/*
 * Registers the Sensors widget. The view model is built from the service provider's marshaller and
 * the typed settings, and a fresh SensorsView is paired with it.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Sensors;

/// <summary>
/// The attribute repeats the id, description and category of the overrides below, but its name
/// "Sensors" differs from DisplayName.
/// </summary>
[Widget("sensors", "Sensors", Description = "CPU / GPU temperatures, fans and every temperature sensor", Category = WidgetCategories.Hardware)]
public sealed class SensorsWidget : WidgetBase<SensorsSettings, SensorsViewModel>
{
    public override string Id => "sensors";
    public override string DisplayName => "Hardware sensors";
    public override string Description => "CPU / GPU temperatures, fans and every temperature sensor";
    public override string Category => WidgetCategories.Hardware;

    protected override SensorsViewModel CreateViewModel(IServiceProvider services, SensorsSettings settings)
        => new(services.GetMarshaller(), settings);

    /// <summary>
    /// The viewModel parameter is not used here.
    /// </summary>
    protected override FrameworkElement CreateView(SensorsViewModel viewModel) => new SensorsView();
}
