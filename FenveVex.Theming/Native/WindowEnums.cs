namespace FenveVex.Theming.Native;

/// <summary>Where a window sits in the z-order. Above/AlwaysOnTop and Desktop name Top and Bottom.</summary>
public enum WindowLayer
{
    Normal,
    Top,
    Bottom,
    Above = Top,
    AlwaysOnTop = Top,
    Desktop = Bottom,
}

/// <summary>DWM_WINDOW_CORNER_PREFERENCE, sent as DWMWA_WINDOW_CORNER_PREFERENCE.</summary>
public enum WindowCornerPreference
{
    Default = 0,
    DoNotRound = 1,
    Round = 2,
    RoundSmall = 3,
}

/// <summary>DWM_SYSTEMBACKDROP_TYPE, sent as DWMWA_SYSTEMBACKDROP_TYPE.</summary>
public enum SystemBackdropStyle
{
    Auto = 0,
    None = 1,
    Mica = 2,
    Acrylic = 3,
    Tabbed = 4,
}
