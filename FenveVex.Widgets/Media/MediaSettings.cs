/*
 * Settings for the media widget: two display flags, both on by default.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Media;

public sealed class MediaSettings : WidgetSettings {
    public bool ShowAppName { get; set; } = true;
    public bool ShowThumbnail { get; set; } = true;
}
