using FenveVex.Layouts.Models;

namespace FenveVex.Layouts;

/// <summary>Factory for the built-in starter layouts.</summary>
public static class LayoutPresets
{
    /// <summary>Display names of the built-in presets, in display order.</summary>
    public static IReadOnlyList<string> Names { get; } =
        new[] { Default, Minimal, Gaming, Work, Streaming };

    /// <summary>
    /// The canonical preset names: Build switches on them, and TryGet passes it the spelling from
    /// Names.
    /// </summary>
    public const string Default = "Default";
    public const string Minimal = "Minimal";
    public const string Gaming = "Gaming";
    public const string Work = "Work";
    public const string Streaming = "Streaming";

    /// <summary>True when <paramref name="name"/> is a built-in preset (case-insensitive).</summary>
    public static bool IsPreset(string name) =>
        Names.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns a fresh Layout instance for the named built-in preset, or null when unknown.</summary>
    public static Layout? TryGet(string name)
    {
        // Resolves any casing to the canonical spelling, so "gaming" builds the Gaming preset
        // rather than falling through to Default in the case-sensitive switch.
        var match = Names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : Build(match);
    }

    /// <summary>Builds a fresh preset by canonical name.</summary>
    public static Layout Build(string name) => name switch
    {
        Minimal => Layout(Minimal, "dark",
            Item("clock"),
            Item("cpu"),
            Item("ram"),
            Item("network")),

        Gaming => Layout(Gaming, "dark",
            Item("cpu"),
            Item("gpu"),
            Item("sensors"),
            Item("ram"),
            Item("network"),
            Item("drive")),

        Work => Layout(Work, "light",
            Item("clock"),
            Item("cpu"),
            Item("ram"),
            Item("drive"),
            Item("network"),
            Item("timezone")),

        Streaming => Layout(Streaming, "dark",
            Item("clock"),
            Item("cpu"),
            Item("gpu"),
            Item("ram"),
            Item("network"),
            Item("drive"),
            Item("media")),

        _ => Layout(Default, "dark",   // "Default" and any unrecognised name
            Item("cpu"),
            Item("gpu"),
            Item("ram"),
            Item("network"),
            Item("drive"),
            Item("sensors"),
            Item("power"))
    };

    /// <summary>
    /// The Id is the lower-cased name, so "Gaming" gets the Id "gaming"; every call returns new
    /// instances, so callers may mutate the result freely.
    /// </summary>
    private static Layout Layout(string name, string theme, params LayoutItem[] items) => new()
    {
        Id = name.ToLowerInvariant(),
        Name = name,
        Theme = theme,
        Items = items.ToList()
    };

    /// <summary>
    /// Preset items float and auto-place, which overrides the docked default of WidgetPlacement;
    /// every call also gets a new InstanceId.
    /// </summary>
    private static LayoutItem Item(string widgetId, string? title = null) => new()
    {
        WidgetId = widgetId,
        TitleOverride = title,
        SettingsJson = string.Empty,
        Placement = new WidgetPlacement
        {
            Docked = false,       // widgets float by default
            AutoPlace = true,
            Layer = "normal"
        }
    };
}
