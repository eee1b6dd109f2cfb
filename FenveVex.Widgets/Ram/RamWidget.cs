/*
 * Registers the RAM widget and builds its view model and view.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Ram;

[Widget("ram", "Memory", Description = "RAM usage percent, used/total and history", Category = WidgetCategories.Hardware)]
public sealed class RamWidget : WidgetBase<RamSettings, RamViewModel>
{
    public override string Id => "ram";
    public override string DisplayName => "Memory (RAM)";
    public override string Description => "RAM usage percent, used/total amount and history";
    public override string Category => WidgetCategories.Hardware;

    /// <summary>
    /// The view model gets the thread marshaller from the service provider, plus the settings
    /// instance.
    /// </summary>
    protected override RamViewModel CreateViewModel(IServiceProvider services, RamSettings settings) =>
        new(services.GetMarshaller(), settings);

    /// <summary>
    /// Returns a new RamView; the view model argument is not used here.
    /// </summary>
    protected override FrameworkElement CreateView(RamViewModel viewModel) => new RamView();
}
