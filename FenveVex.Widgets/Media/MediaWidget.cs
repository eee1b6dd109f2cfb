/*
 * Registers the "media" widget, titled "Now Playing", in the system category. CreateViewModel
 * builds a MediaViewModel from the service provider's marshaller and the settings. CreateView
 * returns a MediaView, and polling starts once the view model is activated.
 */
using System;
using System.Windows;
using FenveVex.SDK.Widgets;
using static FenveVex.Widgets.Common.ServiceExtensions;

namespace FenveVex.Widgets.Media;

[Widget("media", "Now Playing", Description = "Currently playing media title, artist and album art", Category = WidgetCategories.System)]
public sealed class MediaWidget : WidgetBase<MediaSettings, MediaViewModel>
{
    public override string Id => "media";
    public override string DisplayName => "Now Playing";
    public override string Description => "Currently playing media title, artist and album art via Windows Media Control";
    public override string Category => WidgetCategories.System;

    protected override MediaViewModel CreateViewModel(IServiceProvider services, MediaSettings settings)
        => new(services.GetMarshaller(), settings);

    protected override FrameworkElement CreateView(MediaViewModel viewModel) => new MediaView();
}
