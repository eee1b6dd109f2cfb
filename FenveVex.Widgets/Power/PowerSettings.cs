/*
 * The power widget has no options beyond the base widget settings.
 */
using FenveVex.SDK.Widgets;

namespace FenveVex.Widgets.Power;

public sealed class PowerSettings : WidgetSettings { }
