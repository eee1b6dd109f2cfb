/*
 * Base for per-widget settings, with one shared fluid-placement option, plus JSON helpers that use
 * the shared JsonDefaults options.
 */
using System.Text.Json;
using FenveVex.Core.Serialization;

namespace FenveVex.SDK.Widgets;

public abstract class WidgetSettings
{
    [Setting("Fluid placement", Group = "Placement", Order = 900,
        Description = "Move and resize freely. Ignore spacing, snapping and screen edges; overlapping other widgets is allowed.")]
    public bool FluidPlacement { get; set; }
}

public static class WidgetSettingsSerializer
{
    public static string Serialize(WidgetSettings settings)
    {
        // Passing the runtime type makes the serializer write the derived class's properties, not
        // only those of the base class.
        return JsonSerializer.Serialize(settings, settings.GetType(), JsonDefaults.Options);
    }

    public static WidgetSettings? Deserialize(Type settingsType, string json)
    {
        // Blank or whitespace input returns null instead of throwing, so callers must supply
        // defaults.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return (WidgetSettings?)JsonSerializer.Deserialize(json, settingsType, JsonDefaults.Options);
    }
}
