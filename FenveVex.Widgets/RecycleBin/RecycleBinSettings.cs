/*
 * Per-widget options for the Recycle Bin widget: size display and refresh period.
 */
using System.Text.Json.Serialization;
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.RecycleBin;

public sealed class RecycleBinSettings : WidgetSettings
{
    public bool ShowSize { get; set; } = true;
    public int RefreshSeconds { get; set; } = 5;
}
