/*
 * Writes a plain-text report of the detected hardware to hardware-report.txt in the data folder.
 * It starts with a header giving OS, CPU, board, the GPUs in the order passed and the
 * sensor-driver status. Below that it lists each hardware item in the computer, with its sensors
 * and sub-hardware indented beneath it. The file is overwritten on each call, and any failure is
 * logged as a warning.
 */
using System.Text;
using FenveVex.Core.Diagnostics;
using LibreHardwareMonitor.Hardware;

namespace FenveVex.Monitoring.Hardware;

/// <summary>What DeskStats detected on this PC (for checking or support), written once after discovery.</summary>
public static class HardwareReport
{
    public static string FilePath { get; } = Path.Combine(AppPaths.DataDirectory, "hardware-report.txt");

    /// <summary>Lists every device with its sensors and what the widgets use; I/O errors are logged, not thrown.</summary>
    public static void Write(Computer computer, IHardware? cpu, IHardware? board, IReadOnlyList<IHardware> gpus)
    {
        try
        {
            var text = new StringBuilder()
                .AppendLine($"DeskStats hardware report, {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                .AppendLine($"OS: {Environment.OSVersion}, {Environment.ProcessorCount} logical processors")
                .AppendLine($"CPU: {cpu?.Name ?? "not detected"}")
                .AppendLine($"Board: {board?.Name ?? "not detected"}")
                .AppendLine($"GPUs (preferred first): {(gpus.Count == 0 ? "none detected" : string.Join(", ", gpus.Select(g => g.Name)))}")
                .AppendLine($"Sensor driver: {SensorDriver.MissingReason ?? "installed"}")
                .AppendLine();
            foreach (var hardware in computer.Hardware) Append(text, hardware, "");
            // An empty hardware list leaves only the header, so this line tells a reader that
            // nothing was found.
            if (computer.Hardware.Count == 0) text.AppendLine("No hardware sensors were found.");

            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(FilePath, text.ToString());
        }
        catch (Exception ex) { Log.Warn("Hardware report not written: " + ex.Message); }
    }

    /// <summary>
    /// Recurses into sub-hardware with four more spaces per level, so a sub-device's sensors sit
    /// eight spaces deep.
    /// </summary>
    private static void Append(StringBuilder text, IHardware hardware, string indent)
    {
        text.AppendLine($"{indent}[{hardware.HardwareType}] {hardware.Name}");
        // Values print with up to two decimals, e.g. 45.678 becomes "45.68", and "—" stands in
        // when SensorCatalog gives no value.
        foreach (var sensor in hardware.Sensors)
            text.AppendLine($"{indent}    {sensor.SensorType} #{sensor.Index} {sensor.Name}: {SensorCatalog.Value(sensor)?.ToString("0.##") ?? "—"}");
        foreach (var sub in hardware.SubHardware) Append(text, sub, indent + "    ");
    }
}
