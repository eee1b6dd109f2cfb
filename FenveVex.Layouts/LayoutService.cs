using System.Text.Json;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Serialization;
using FenveVex.Layouts.Models;

namespace FenveVex.Layouts;

/// <summary>
/// Filesystem-backed implementation of <see cref="ILayoutService"/>.
/// Each layout is a JSON file in <see cref="AppPaths.DataDirectory"/>/layouts unless another directory is given.
/// Built-in presets come from <see cref="LayoutPresets"/>.
/// </summary>
public sealed class LayoutService : ILayoutService
{
    private readonly object _gate = new();
    private readonly string _directory;

    /// <summary>
    /// Never null: the constructor seeds it with the Default preset, so ActiveLayout works even
    /// before EnsureDefaults runs.
    /// </summary>
    private Layout _active;
    /// <summary>
    /// Holds the name as requested, not canonicalised; Delete compares it case-insensitively.
    /// </summary>
    private string _activeName = LayoutPresets.Default;

    public LayoutService(string? storageDirectory = null)
    {
        _directory = storageDirectory ?? Path.Combine(AppPaths.DataDirectory, "layouts");
        _active = LayoutPresets.Build(LayoutPresets.Default);
    }

    public event EventHandler? ActiveLayoutChanged;

    /// <summary>Path to the layouts directory on disk (useful for tests).</summary>
    public string StorageDirectory => _directory;

    /// <summary>A copy of the currently active layout.</summary>
    public Layout ActiveLayout { get { lock (_gate) return _active.Clone(); } }

    /// <summary>All available layout names (built-in presets + user files, case-insensitive sorted).</summary>
    public IReadOnlyList<string> LayoutNames
    {
        get
        {
            lock (_gate)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var preset in LayoutPresets.Names) names.Add(preset);
                // A file whose Name differs only in case from a preset or another file collapses
                // into one entry, and the first spelling added wins.
                foreach (var file in FileNames()) names.Add(ReadName(file));
                return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }
    }

    /// <summary>Built-in preset names only (Default, Minimal, Gaming, Work, Streaming).</summary>
    public IReadOnlyList<string> PresetNames => LayoutPresets.Names;

    /// <summary>
    /// Bootstraps the active layout from the persisted active.txt name.
    /// Falls back to Default when the file is missing or the named layout cannot be found.
    /// </summary>
    public void EnsureDefaults()
    {
        // Created outside the lock; this is harmless because CreateDirectory does nothing when the
        // directory already exists.
        Directory.CreateDirectory(_directory);
        lock (_gate)
        {
            var activeFile = Path.Combine(_directory, "active.txt");
            if (File.Exists(activeFile))
            {
                try
                {
                    var name = File.ReadAllText(activeFile).Trim();
                    // An empty or whitespace-only file keeps the current name instead of blanking
                    // it.
                    if (name.Length > 0) _activeName = name;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Could not read active layout file: {ex.Message}");
                }
            }

            // A user file takes precedence over a preset of the same name; if neither exists, the
            // Default preset is used.
            var loaded = LoadFromDisk(_activeName);
            if (loaded is not null) { _active = loaded; return; }

            var preset = LayoutPresets.TryGet(_activeName);
            _active = preset ?? LayoutPresets.Build(LayoutPresets.Default);
        }
    }

    /// <summary>Returns a copy of the named layout, or null when it does not exist.</summary>
    public Layout? Get(string name)
    {
        lock (_gate)
        {
            // A disk layout is already cloned by LoadFromDisk; the extra Clone on the preset is
            // redundant but harmless, since TryGet builds a fresh instance.
            return LoadFromDisk(name) ?? LayoutPresets.TryGet(name)?.Clone();
        }
    }

    /// <summary>Loads and activates the named layout. Returns false if it cannot be found.</summary>
    public bool Activate(string name)
    {
        lock (_gate)
        {
            // The disk file is checked before the preset, mirroring the lookup order in
            // EnsureDefaults.
            var layout = LoadFromDisk(name) ?? LayoutPresets.TryGet(name);
            if (layout is null) return false;

            _active = layout;   // LoadFromDisk already returns a fresh clone
            _activeName = name;
            WriteActiveName(name);
            Log.Info($"Activated layout '{name}' ({layout.Items.Count} items)");
        }
        // Raised outside the lock, so a handler can read ActiveLayout or call back into the
        // service without holding _gate.
        ActiveLayoutChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Saves the layout to disk, makes it the active layout and raises <see cref="ActiveLayoutChanged"/>.</summary>
    public void SaveActive(Layout layout)
    {
        lock (_gate)
        {
            // This mutates the caller's object; Name and HasSavedState change on the argument
            // itself, not only on the stored copy.
            if (string.IsNullOrWhiteSpace(layout.Name)) layout.Name = _activeName;
            layout.HasSavedState = true;
            // The stored copy is cloned, so later edits by the caller don't leak into the active
            // layout.
            _active = layout.Clone();
            _activeName = layout.Name;
            WriteFile(layout);
            WriteActiveName(layout.Name);
            Log.Info("Saved active layout '" + layout.Name + "'");
        }
        ActiveLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Saves the layout under a new name. Throws if the name collides with a preset.</summary>
    public void SaveAs(Layout layout, string name)
    {
        // The preset check is case-insensitive, so "default" is rejected as well as "Default".
        if (string.IsNullOrWhiteSpace(name) || LayoutPresets.IsPreset(name))
            throw new ArgumentException("Layout name must be non-empty and must not collide with a preset.", nameof(name));

        // The caller's layout is renamed in place; it is neither activated nor cloned, and no
        // event is raised.
        layout.Name = name;
        layout.Id = name.ToLowerInvariant();

        lock (_gate) { WriteFile(layout); Log.Info($"Saved layout as '{name}'"); }
    }

    /// <summary>Deletes the named layout file. Returns false if the name is a preset or the file does not exist.</summary>
    public bool Delete(string name)
    {
        if (LayoutPresets.IsPreset(name)) return false;

        var activeDeleted = false;
        lock (_gate)
        {
            // Names that sanitize to the same stem map to one file, so "a/b" and "a_b" share
            // "a_b.json".
            var file = FilePathFor(name);
            if (!File.Exists(file)) return false;

            File.Delete(file);

            // If we just deleted the active layout, fall back to Default.
            if (_activeName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                _active = LayoutPresets.Build(LayoutPresets.Default);
                _activeName = LayoutPresets.Default;
                WriteActiveName(LayoutPresets.Default);
                activeDeleted = true;
            }
        }

        Log.Info($"Deleted layout '{name}'");
        // Raised outside the lock, like Activate, once the active layout has fallen back.
        if (activeDeleted) ActiveLayoutChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private Layout? LoadFromDisk(string name)
    {
        var file = FilePathFor(name);
        if (!File.Exists(file)) return null;

        try
        {
            // The validator accepts content only if it deserializes to a Layout with a non-blank
            // Name; a rejected file is replaced by its backup when that one is accepted.
            var json = UserDataGuard.ReadWithBackup(file, content =>
            {
                var candidate = JsonSerializer.Deserialize<Layout>(content, JsonDefaults.Options);
                return candidate is not null && !string.IsNullOrWhiteSpace(candidate.Name);
            });
            if (json is null) return null;

            var parsed = JsonSerializer.Deserialize<Layout>(json, JsonDefaults.Options);
            // Any file that was read is marked as saved state, whatever the stored flag says.
            if (parsed is not null) parsed.HasSavedState = true;
            return parsed?.Clone();
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to read layout file {file}", ex);
            return null;
        }
    }

    private void WriteFile(Layout layout)
    {
        Directory.CreateDirectory(_directory);
        string json = JsonSerializer.Serialize(layout, JsonDefaults.Options);
        // The file name comes from Name rather than Id, so renaming a layout writes a new file and
        // leaves the old one in place.
        UserDataGuard.WriteAllTextAtomic(FilePathFor(layout.Name), json);
    }

    private void WriteActiveName(string name)
    {
        // Failures are only logged, so the active choice may not survive a restart even though the
        // in-memory state has changed.
        try { File.WriteAllText(Path.Combine(_directory, "active.txt"), name); }
        catch (Exception ex) { Log.Warn("Could not write active layout name: " + ex.Message); }
    }

    private string FilePathFor(string name)
    {
        return Path.Combine(_directory, $"{Sanitize(name)}.json");
    }

    /// <summary>Returns all *.json files in the layouts directory, excluding the active.txt pointer file.</summary>
    private IEnumerable<string> FileNames()
    {
        // The pattern "*.json" already skips active.txt; the filter below never removes anything.
        if (!Directory.Exists(_directory)) return [];
        return Directory.EnumerateFiles(_directory, "*.json")
                        .Where(f => !Path.GetFileName(f).Equals("active.txt", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads the Name property from a layout JSON file; falls back to the file stem on failure.</summary>
    private static string ReadName(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            var layout = JsonSerializer.Deserialize<Layout>(json, JsonDefaults.Options);
            // A JSON literal null falls back to the file stem; an empty Name is returned as-is.
            return layout?.Name ?? Path.GetFileNameWithoutExtension(filePath);
        }
        catch { return Path.GetFileNameWithoutExtension(filePath); }
    }

    /// <summary>Replaces characters that are invalid in file names with underscores.</summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Surrounding whitespace is trimmed, and an all-blank name becomes "layout", so " " and ""
        // both map to layout.json.
        return safe.Trim().Length > 0 ? safe.Trim() : "layout";
    }
}
