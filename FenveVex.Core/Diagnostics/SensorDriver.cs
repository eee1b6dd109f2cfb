using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace FenveVex.Core.Diagnostics;

/// <summary>
/// The PawnIO kernel driver that CPU temperature and power sensors need. Windows-only by nature:
/// elsewhere the driver is reported unavailable, and no member throws.
/// </summary>
public static class SensorDriver
{
    /// <summary>The installer a setup program places beside the executable.</summary>
    private static string InstallerPath => Path.Combine(AppContext.BaseDirectory, "PawnIO_setup.exe");

    /// <summary>Why CPU temperature and power are unavailable, or null when the driver is installed.</summary>
    public static string? MissingReason
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return "CPU temperature and power need the PawnIO sensor driver, which runs only on Windows.";
            try
            {
                using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
                return service is null ? "CPU temperature and power need the PawnIO sensor driver, which is not installed." : null;
            }
            catch (Exception ex) { return "The PawnIO sensor driver could not be checked: " + ex.Message; }
        }
    }

    /// <summary>True when the process runs as administrator.</summary>
    public static bool IsElevated
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    /// <summary>True for an MSIX (packaged) install.</summary>
    public static bool IsPackaged
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                int length = 0;
                // 15700 is APPMODEL_ERROR_NO_PACKAGE: the process has no package identity.
                return GetCurrentPackageFullName(ref length, null) != 15700;
            }
            catch { return false; }
        }
    }

    public static void LogStatus()
        => Log.Info($"Sensor driver: {MissingReason ?? "PawnIO installed"} (elevated={IsElevated}, packaged={IsPackaged})");

    /// <summary>
    /// Runs the PawnIO installer (elevated) and restarts DeskStats when it succeeds. Returns false,
    /// with <see cref="PawnIOInstaller.LastMessage"/> and <see cref="PawnIOInstaller.RestartRequired"/>
    /// set, when it did not.
    /// </summary>
    public static async Task<bool> InstallPawnIOAsync()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return PawnIOInstaller.Finish(false, "The PawnIO sensor driver can only be installed on Windows.");
            if (!File.Exists(InstallerPath)) return PawnIOInstaller.Finish(false, "The PawnIO installer was not found beside DeskStats. Reinstall DeskStats to add it.");

            var psi = new ProcessStartInfo(InstallerPath, "-install -silent") { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi);
            if (process is null) return PawnIOInstaller.Finish(false, "The PawnIO installer did not start.");
            await process.WaitForExitAsync().ConfigureAwait(true);

            // 3010 and 1641: installed, but Windows must restart before the driver loads.
            if (process.ExitCode is 3010 or 1641)
                return PawnIOInstaller.Finish(false, "The sensor driver is installed. Restart Windows to enable CPU sensors.", restartRequired: true);
            if (process.ExitCode != 0 || MissingReason is not null)
                return PawnIOInstaller.Finish(false, $"The PawnIO installer failed (exit code {process.ExitCode}).");

            PawnIOInstaller.Finish(true, "The sensor driver is installed. DeskStats is restarting…");
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "DeskStats.exe", "--restarted") { UseShellExecute = false });
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // Includes the user declining the elevation prompt.
            return PawnIOInstaller.Finish(false, "The sensor driver was not installed: " + ex.Message);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
}
