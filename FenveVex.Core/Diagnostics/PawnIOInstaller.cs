namespace FenveVex.Core.Diagnostics;

/// <summary>The result of the last sensor-driver install that <see cref="SensorDriver"/> ran.</summary>
public static class PawnIOInstaller
{
    /// <summary>What the last install attempt reported; shown after every attempt.</summary>
    public static string LastMessage { get; private set; } = "The sensor driver has not been installed yet.";

    /// <summary>True when Windows must restart before the driver loads; retrying cannot help.</summary>
    public static bool RestartRequired { get; private set; }

    public static bool IsPackaged => SensorDriver.IsPackaged;

    internal static bool Finish(bool ok, string message, bool restartRequired = false)
    {
        LastMessage = message;
        RestartRequired = restartRequired;
        Log.Info("Sensor driver install: " + message);
        return ok;
    }
}
