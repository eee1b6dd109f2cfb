namespace FenveVex.Core.Diagnostics;

/// <summary>Writes user files atomically with a backup, and reads them back falling back to it.</summary>
public static class UserDataGuard
{
    private static string BackupOf(string path) => path + ".bak";

    /// <summary>
    /// Returns the file's text when <paramref name="isValid"/> accepts it (a throwing validator
    /// rejects), else the backup's text, restoring it over the damaged file; null when neither is valid.
    /// </summary>
    public static string? ReadWithBackup(string path, Func<string, bool> isValid)
    {
        var text = ReadValid(path, isValid);
        if (text is not null) return text;

        var backup = ReadValid(BackupOf(path), isValid);
        if (backup is null) return null;
        Log.Warn($"{path} is damaged; restored from its backup");
        try { File.Copy(BackupOf(path), path, overwrite: true); }
        catch (Exception ex) { Log.Warn($"Could not restore {path}: {ex.Message}"); }
        return backup;
    }

    /// <summary>Writes a temp file, keeps the current file as the backup, then moves the temp file over it.</summary>
    public static void WriteAllTextAtomic(string path, string contents)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        if (File.Exists(path)) File.Copy(path, BackupOf(path), overwrite: true);
        File.Move(temp, path, overwrite: true);
    }

    private static string? ReadValid(string path, Func<string, bool> isValid)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            return isValid(text) ? text : null;
        }
        catch { return null; }
    }
}
