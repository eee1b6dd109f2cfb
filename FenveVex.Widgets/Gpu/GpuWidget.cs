/*
 * Registers the GPU widget under the id "gpu" in the hardware category. WidgetBase is given the
 * settings and view-model types. CreateViewModel builds the view model from the service provider's
 * marshaller and the settings, and CreateView returns a GpuView.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using static FenveVex.Widgets.Common.ServiceExtensions;

namespace FenveVex.Widgets.Gpu;

[Widget("gpu", "GPU", Description = "GPU load, VRAM, temperature and clock",
        Category = WidgetCategories.Hardware)]
public sealed class GpuWidget : WidgetBase<GpuSettings, GpuViewModel>
{
    public override string Id => "gpu";
    public override string DisplayName => "GPU";
    public override string Description => "GPU load, VRAM usage, temperature and clock speed";

    public override string Category => WidgetCategories.Hardware;

    protected override GpuViewModel CreateViewModel(IServiceProvider services, GpuSettings settings)
        => new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(GpuViewModel viewModel) => new GpuView();
}
