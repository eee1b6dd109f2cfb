/*
 * Registers the storage widget with the id "drive". It builds a DriveViewModel from the service
 * provider's marshaller and the widget's DriveSettings, and pairs it with a DriveView.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Drive;

/// <summary>Storage widget: drive capacity rings plus read/write throughput.</summary>
[Widget("drive", "Storage", Description = "Drive capacity and disk I/O rates", Category = WidgetCategories.Hardware)]
public sealed class DriveWidget : WidgetBase<DriveSettings, DriveViewModel>
{
    /// <summary>
    /// Id and Category repeat the values given in the Widget attribute above.
    /// </summary>
    public override string Id => "drive";

    public override string DisplayName => "Storage";

    public override string Description => "Drive capacity usage and disk read/write rates";

    public override string Category => WidgetCategories.Hardware;

    protected override DriveViewModel CreateViewModel(IServiceProvider services, DriveSettings settings)
    {
        return new DriveViewModel(services.GetMarshaller(), settings);
    }

    protected override FrameworkElement CreateView(DriveViewModel viewModel)
    {
        return new DriveView();
    }
}
