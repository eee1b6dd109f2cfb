/*
 * Describes a recycle bin widget twice, once through the Widget attribute and once through
 * overridden identity properties, and supplies factories for its view model and view.
 * CreateViewModel builds the view model from the settings and a marshaller taken from the
 * services; CreateView builds a new view on every call.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using FenveVex.Widgets.Common;

namespace FenveVex.Widgets.RecycleBin;

/// <summary>
/// The attribute and override descriptions differ in wording.
/// </summary>
[Widget("recyclebin", "Recycle Bin", Description = "Item count and size with an empty-bin action", Category = WidgetCategories.System)]
public sealed class RecycleBinWidget : WidgetBase<RecycleBinSettings, RecycleBinViewModel>
{
    /// <summary>
    /// Matches the first argument of the Widget attribute.
    /// </summary>
    public override string Id => "recyclebin";
    public override string DisplayName => "Recycle Bin";
    public override string Description => "Recycle bin item count and size with a one-click empty action";
    public override string Category => WidgetCategories.System;

    protected override RecycleBinViewModel CreateViewModel(IServiceProvider services, RecycleBinSettings settings)
        => new(services.GetMarshaller(), settings);

    /// <summary>
    /// The view model parameter is unused here.
    /// </summary>
    protected override FrameworkElement CreateView(RecycleBinViewModel viewModel) => new RecycleBinView();
}
