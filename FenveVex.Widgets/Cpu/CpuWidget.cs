/*
 * Declares the CPU widget: the attribute gives its id, name, description and category as metadata,
 * the overrides return the same fields from the instance, and the two factory methods build its
 * view model from services and settings and its WPF view.
 */
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Cpu;

/// <summary>
/// These values must match the Id, DisplayName and Category overrides below.
/// </summary>
[Widget("cpu", "CPU", Description = "Total and per-core CPU load, temperature, clock",
        Category = WidgetCategories.Hardware)]
public sealed class CpuWidget : WidgetBase<CpuSettings, CpuViewModel>
{
    public override string Id => "cpu";
    public override string DisplayName => "CPU";
    public override string Description => "Total and per-core CPU load, temperature, clock speed";
    public override string Category => WidgetCategories.Hardware;

    /// <summary>
    /// The view model is built from the marshaller taken from the service provider and the widget's
    /// settings object.
    /// </summary>
    protected override CpuViewModel CreateViewModel(IServiceProvider services, CpuSettings settings)
        => new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(CpuViewModel viewModel) => new CpuView();
}
