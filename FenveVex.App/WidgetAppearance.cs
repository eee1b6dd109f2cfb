using System;

namespace FenveVex.App;

// Appearance settings of a widget surface: the pane opacity (a 0-1 factor), the Layer
// ("normal" by default), click-through and the theme, together with the callbacks
// the owner supplies to apply each change.
public sealed class WidgetAppearance
{
    public bool ClickThrough { get; set; }
    /// <summary>
    /// Defaults to fully opaque, and values are expected in the 0-1 range.
    /// </summary>
    public double Opacity { get; set; } = 1.0;
    public string Layer { get; set; } = "normal";
    public string Theme { get; set; } = string.Empty;
    public Action<string>? ApplyTheme { get; set; }
    public Action<double>? ApplyOpacity { get; set; }
    public Action<string>? ApplyLayer { get; set; }
    public Action<bool>? ApplyClickThrough { get; set; }
}
