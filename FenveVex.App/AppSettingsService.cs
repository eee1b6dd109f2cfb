using System.IO;
using System.Text.Json;
using FenveVex.Core.Diagnostics;
using FenveVex.Core.Serialization;

namespace FenveVex.App;

/// <summary>
/// Loads the one <see cref="AppSettings"/> instance from settings.json in
/// <see cref="AppPaths.DataDirectory"/> (unless another directory is given) and saves it back.
/// </summary>
public sealed class AppSettingsService
{
    private readonly string _file;

    public AppSettingsService(string? storageDirectory = null)
    {
        var directory = storageDirectory ?? AppPaths.DataDirectory;
        _file = Path.Combine(directory, "settings.json");
        Settings = Load();
    }

    /// <summary>The shared settings; callers change it in place and call <see cref="Save"/>.</summary>
    public AppSettings Settings { get; }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            UserDataGuard.WriteAllTextAtomic(_file, JsonSerializer.Serialize(Settings, JsonDefaults.Options));
        }
        catch (Exception ex)
        {
            Log.Error("Could not save settings", ex);
        }
    }

    /// <summary>Defaults when there is no file, or when neither it nor its backup can be read.</summary>
    private AppSettings Load()
    {
        var json = UserDataGuard.ReadWithBackup(_file, text => JsonSerializer.Deserialize<AppSettings>(text, JsonDefaults.Options) is not null);
        return json is null ? new AppSettings() : JsonSerializer.Deserialize<AppSettings>(json, JsonDefaults.Options)!;
    }
}
