namespace FenveVex.Core.Diagnostics;

/// <summary>Per-user folders the app writes to.</summary>
public static class AppPaths
{
    /// <summary>
    /// The per-user writable root (%LOCALAPPDATA%\DeskStats on Windows). Callers add and create
    /// their own subfolders (layouts, updates).
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskStats");
}
