/*
 * Mutable record of one placed widget; WidgetBase.CreateView fills in its Settings, ViewModel and
 * View.
 */
namespace FenveVex.SDK.Widgets;

public sealed class WidgetInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string WidgetId { get; set; } = string.Empty;

    public WidgetSettings Settings { get; set; } = null!;

    public string? TitleOverride { get; set; }

    public IServiceProvider Services { get; set; } = null!;

    public IWidget? Widget { get; set; }

    public WidgetViewModel? ViewModel { get; set; }

    public System.Windows.FrameworkElement? View { get; set; }

    /// <summary>
    /// Falls back from the title override, to the widget's display name, to the raw widget id.
    /// </summary>
    public string EffectiveTitle => TitleOverride ?? Widget?.DisplayName ?? WidgetId;
}
