/*
 * Keeps logon start-up in line with the StartWithWindows setting. In a packaged install, Apply
 * enables or disables a package StartupTask. Otherwise it runs schtasks.exe on a background
 * thread: it first removes a legacy Run-key value and a legacy task, then creates or deletes a
 * logon task that starts the current executable with highest privileges. Apply returns before that
 * work finishes and only logs failures, while IsEnabled queries the task synchronously.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using FenveVex.Core.Diagnostics;

namespace FenveVex.App;

/// <summary>
/// Runs DeskStats at logon. Unpackaged, an elevated logon Scheduled Task
/// (RUNLEVEL = HighestAvailable) is registered via schtasks.exe so the process
/// starts elevated at user logon. Packaged, the StartupTask extension is used.
/// </summary>
public sealed class AutoStartService
{
    private const string TaskName = "DeskStats";
    private const string LegacyTaskName = "FenveVex";      // pre-rebrand task; removed in Apply
    private const string RunKeyPath  = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName   = "FenveVex";         // pre-rebrand Run-key value name; removed in RemoveLegacyRunKey
    private readonly AppSettings _settings;
    private readonly AppSettingsService _settingsService;
    private readonly string _executablePath;

    public AutoStartService(AppSettings settings, AppSettingsService settingsService)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        // ProcessPath can be null; the resulting empty string makes Apply remove the task rather
        // than create it.
        _executablePath = Environment.ProcessPath ?? string.Empty;
        if (_executablePath.Length == 0)
        {
            Log.Warn("AutoStartService: could not resolve the executable path; autostart will be disabled.");
        }
    }

    /// <summary>True when the elevated logon task exists.</summary>
    public bool IsEnabled
    {
        get
        {
            // Only DeskStats's own task counts; the legacy "FenveVex" task is
            // removed by Apply.
            return RunSchtasks($"/Query /TN \"{TaskName}\"") == 0;
        }
    }

    /// <summary>Persists the preference and applies it immediately.</summary>
    public void SetEnabled(bool enabled)
    {
        _settings.StartWithWindows = enabled;
        Apply();
        // Save runs as soon as Apply has started its background work, without waiting for that
        // work to finish.
        _settingsService.Save();
    }

    /// <summary>Registers or removes the elevated logon task to match settings.</summary>
    public void Apply()
    {
        // Packaged (MSIX): use the StartupTask extension instead of a scheduled task.
        if (SensorDriver.IsPackaged)
        {
            // Fire-and-forget; errors are logged inside ApplyPackagedAsync.
            _ = ApplyPackagedAsync(_settings.StartWithWindows);
            return;
        }

        // Unpackaged: elevated logon task. Close over the inputs and run
        // schtasks off the UI thread so it doesn't block the UI.
        var enable = _settings.StartWithWindows && _executablePath.Length > 0;
        var path = _executablePath;
        _ = Task.Run(() =>
        {
            try
            {
                // The legacy cleanup runs first on both the enable and the disable path.
                RemoveLegacyRunKey(); // clean up the legacy HKCU Run entry
                // Remove the pre-rebrand "FenveVex" logon task if it still exists.
                if (RunSchtasks($"/Query /TN \"{LegacyTaskName}\"") == 0)
                {
                    RunSchtasks($"/Delete /F /TN \"{LegacyTaskName}\"");
                }

                // The /TR value wraps the path in escaped quotes, e.g. "\"C:\Program
                // Files\App\app.exe\"", and /F replaces an existing task of the same name.
                if (enable)
                {
                    // /RL HIGHEST  -> elevated at logon
                    // /SC ONLOGON   -> fires when this user signs in
                    // The path is quoted so spaces survive in "Program Files".
                    var create = RunSchtasks(
                        $"/Create /F /TN \"{TaskName}\" /SC ONLOGON /RL HIGHEST /TR \"\\\"{path}\\\"\"");
                    if (create != 0)
                    {
                        Log.Warn($"AutoStartService: schtasks /Create failed (exit {create}).");
                    }
                }
                else
                {
                    // Deletion runs only when the query finds the task, so disabling with no task
                    // present costs a single query.
                    if (RunSchtasks($"/Query /TN \"{TaskName}\"") == 0)
                    {
                        RunSchtasks($"/Delete /F /TN \"{TaskName}\"");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("AutoStartService failed: " + ex.Message);
            }
        });
    }

    /// <summary>Removes the legacy HKCU\...\Run\FenveVex entry if present.</summary>
    private static void RemoveLegacyRunKey()
    {
        try
        {
            // Opens the current user's Run key for writing; when the key is absent, key is null
            // and nothing is deleted.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            /* best-effort: a missing Run value or locked key is non-fatal */
        }
    }

    /// <summary>Runs schtasks.exe with the given arguments; returns its exit code (-1 on launch error).</summary>
    private static int RunSchtasks(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null)
            {
                return -1;
            }
            // Waits at most 10,000 ms; a process still running after that reports -1 instead of an
            // exit code.
            process.WaitForExit(10_000);
            return process.HasExited ? process.ExitCode : -1;
        }
        catch
        {
            return -1;
        }
    }

    private static async Task ApplyPackagedAsync(bool enable)
    {
        try
        {
            // The id passed to GetAsync must match a startup task declared in the package
            // manifest.
            var task = await Windows.ApplicationModel.StartupTask.GetAsync("DeskStatsStartup");
            if (enable)
            {
                await task.RequestEnableAsync();
            }
            else
            {
                task.Disable();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("AutoStart (packaged) failed: " + ex.Message);
        }
    }
}
