/*
 * For a non-blank installation id that has not been recorded yet, saves a copy of the active
 * layout, resets to the default preset, switches to widgets mode, records the id and returns true.
 */
using FenveVex.Layouts;

namespace FenveVex.App;

public static class InstallationState
{
    public static bool Apply(string instance, AppSettings settings, ILayoutService layouts)
    {
        if (string.IsNullOrWhiteSpace(instance) || instance == settings.InstallationInstance) return false;
        layouts.SaveAs(layouts.ActiveLayout, "Before reinstall " + Guid.NewGuid().ToString("N")[..8]);
        layouts.SaveActive(LayoutPresets.Build(LayoutPresets.Default));
        settings.InstallationInstance = instance;
        settings.DisplayMode = "widgets";
        return true;
    }
}
