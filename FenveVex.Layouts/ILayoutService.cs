using FenveVex.Layouts.Models;

namespace FenveVex.Layouts;

/// <summary>Loads, saves, and exposes the active widget layout.</summary>
public interface ILayoutService
{
    /// <summary>The currently active layout.</summary>
    Layout ActiveLayout { get; }

    /// <summary>All available layout names (user files + built-in presets), case-insensitive sorted.</summary>
    IReadOnlyList<string> LayoutNames { get; }

    /// <summary>Built-in preset names only.</summary>
    IReadOnlyList<string> PresetNames { get; }

    /// <summary>Raised after the active layout changes.</summary>
    event EventHandler? ActiveLayoutChanged;

    /// <summary>The directory where layout files are stored.</summary>
    string StorageDirectory { get; }

    /// <summary>Loads the user's active.txt pointer and activates the named layout, falling back to Default.</summary>
    void EnsureDefaults();

    /// <summary>Returns a fresh copy of the named layout, or null when it does not exist.</summary>
    Layout? Get(string name);

    /// <summary>Loads the named layout from disk and makes it active. Returns false if not found.</summary>
    bool Activate(string name);

    /// <summary>Saves the layout to disk, makes it the active layout and raises <see cref="ActiveLayoutChanged"/>.</summary>
    void SaveActive(Layout layout);

    /// <summary>Saves the layout under a new user name. Throws if the name collides with a preset.</summary>
    void SaveAs(Layout layout, string name);

    /// <summary>Deletes a user layout file. Returns false if the name is a preset or does not exist.</summary>
    bool Delete(string name);
}
