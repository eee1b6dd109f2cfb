namespace FenveVex.Layouts.Models;

/// <summary>One widget placed on a layout (a widget type plus where it lives).</summary>
public sealed class LayoutItem
{
    /// <summary>
    /// Clone keeps this value, so a copied layout shares instance ids with its source.
    /// </summary>
    public Guid InstanceId { get; set; } = Guid.NewGuid();
    public string WidgetId { get; set; } = string.Empty;
    public string? TitleOverride { get; set; }
    /// <summary>
    /// An empty string marks "no settings"; preset items use it as well.
    /// </summary>
    public string SettingsJson { get; set; } = string.Empty;
    public WidgetPlacement Placement { get; set; } = new();
}
