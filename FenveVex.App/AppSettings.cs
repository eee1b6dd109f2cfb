namespace FenveVex.App;

/// <summary>The app-wide settings, stored as JSON by <see cref="AppSettingsService"/>.</summary>
public sealed class AppSettings
{
    /// <summary>The last layout made active from the app (LayoutService keeps its own active.txt).</summary>
    public string ActiveLayout { get; set; } = "Default";

    /// <summary>"widgets" (floating windows) or "sidebar".</summary>
    public string DisplayMode { get; set; } = "widgets";

    /// <summary>The installation id the layouts were last reset for; empty when none is recorded.</summary>
    public string InstallationInstance { get; set; } = string.Empty;

    /// <summary>"dark" or "light".</summary>
    public string Theme { get; set; } = "dark";

    public int PollIntervalMs { get; set; } = 1000;
    public bool LoadGpu { get; set; } = true;
    public bool LoadDrives { get; set; } = true;
    public bool LoadNetwork { get; set; } = true;

    /// <summary>Space kept around floating widgets, in DIPs (0–100).</summary>
    public int WidgetPaddingLeft { get; set; } = 10;
    public int WidgetPaddingTop { get; set; } = 10;
    public int WidgetPaddingRight { get; set; } = 10;
    public int WidgetPaddingBottom { get; set; } = 10;

    public bool ShowCardFrame { get; set; } = true;

    /// <summary>Device id of the sidebar's screen; empty means the main screen.</summary>
    public string SidebarScreenId { get; set; } = string.Empty;

    /// <summary>"left" or "right".</summary>
    public string SidebarEdge { get; set; } = "right";
    public double SidebarWidth { get; set; } = 300;
    public string SidebarLayer { get; set; } = "normal";
    public double SidebarCardOpacity { get; set; } = 1.0;
    public bool SidebarShowTitle { get; set; } = true;
    public bool SidebarBackground { get; set; } = true;
    public bool SidebarAutoHide { get; set; }
    public bool SidebarPinned { get; set; }

    public bool StartWithWindows { get; set; }
    public bool AutomaticUpdates { get; set; } = true;
}
