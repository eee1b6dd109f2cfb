/*
 * Registers the network widget under the id "network". It builds the view model with the thread
 * marshaller from the service provider and shows a new NetworkView.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.Network;

[Widget("network", "Network", Description = "Download/upload rates with adapters and IP", Category = WidgetCategories.Hardware)]
public sealed class NetworkWidget : WidgetBase<NetworkSettings, NetworkViewModel> {
    public override string Id => "network";
    public override string DisplayName => "Network";
    public override string Description => "Download and upload rates, adapter and IP address";
    public override string Category => WidgetCategories.Hardware;

    /// <summary>
    /// The same settings object goes to the view model, which reads its options on each update.
    /// </summary>
    protected override NetworkViewModel CreateViewModel(IServiceProvider services, NetworkSettings settings)
        => new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(NetworkViewModel viewModel) => new NetworkView();
}
