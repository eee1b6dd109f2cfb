/*
 * Turns raw byte counts, rates, clocks, temperatures, voltages and fan speeds into display strings
 * with unit suffixes. Numbers are formatted with the invariant culture so the decimal separator
 * stays the same in every locale. The rate and gigabyte helpers build on Bytes.
 */
using System;
using System.Globalization;

namespace FenveVex.Core.Units;

/// <summary>Formatting helpers so the UI never deals with raw magnitudes.</summary>
public static class UnitFormat
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Bytes → human string using binary (1024) steps, e.g. "1.4 GB".</summary>
    public static string Bytes(double bytes, int decimals = 1)
    {
        // Values below 1024 print as whole bytes. Each later step divides by 1024, with KB and MB
        // keeping one decimal and GB and TB keeping two; e.g. 1,572,864 becomes 1536 KB and then
        // "1.5 MB".
        if (bytes < 1024) return $"{bytes:0} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return kb.ToString("0.#", Invariant) + " KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("0.#", Invariant) + " MB";
        var gb = mb / 1024.0;
        if (gb < 1024) return gb.ToString("0.##", Invariant) + " GB";
        return (gb / 1024.0).ToString("0.##", Invariant) + " TB";
    }

    public static string BytesPerSecond(double bytesPerSec, int decimals = 1)
        => Bytes(bytesPerSec, decimals) + "/s";

    /// <summary>Network throughput formatted in bits per second using SI prefixes
    /// (kbps / Mbps / Gbps), matching how the OS and ISPs report link speed.</summary>
    public static string BitsPerSecond(double bytesPerSec)
    {
        // Negative rates are clamped to zero before being multiplied by 8, and the steps are 1000
        // rather than 1024; e.g. 250,000 B/s becomes 2,000,000 bits and then "2 Mbps".
        var bits = Math.Max(0, bytesPerSec) * 8.0;
        if (bits < 1_000) return bits.ToString("0", Invariant) + " bps";
        var kbps = bits / 1_000.0;
        if (kbps < 1_000) return kbps.ToString("0.#", Invariant) + " kbps";
        var mbps = kbps / 1_000.0;
        if (mbps < 1_000) return mbps.ToString("0.#", Invariant) + " Mbps";
        var gbps = mbps / 1_000.0;
        return gbps.ToString("0.##", Invariant) + " Gbps";
    }

    public static string Percent(double value) => value.ToString("0", Invariant) + "%";

    /// <summary>Clock in MHz, displayed as MHz or GHz.</summary>
    public static string MegaHertz(double mhz) => mhz.ToString("0", Invariant) + " MHz";
    /// <summary>
    /// Input is in MHz, e.g. 3600 gives "3.60 GHz".
    /// </summary>
    public static string GigaHertz(double mhz) => (mhz / 1000.0).ToString("0.00", Invariant) + " GHz";

    public static string Celsius(double c) => c.ToString("0", Invariant) + "°C";
    /// <summary>
    /// Converts from Celsius using c × 1.8 + 32, e.g. 50 gives "122°F".
    /// </summary>
    public static string Fahrenheit(double c) => (c * 1.8 + 32).ToString("0", Invariant) + "°F";

    public static string Temperature(double celsius, bool fahrenheit)
        => fahrenheit ? Fahrenheit(celsius) : Celsius(celsius);

    public static string Voltage(double v) => v.ToString("0.00", Invariant) + " V";

    public static string Rpm(double rpm) => rpm.ToString("0", Invariant) + " RPM";

    public static string Clock(double mhz, bool gigahertz)
        => gigahertz ? GigaHertz(mhz) : MegaHertz(mhz);

    public static string Gigabytes(double bytes) => Bytes(bytes, 2);
}
