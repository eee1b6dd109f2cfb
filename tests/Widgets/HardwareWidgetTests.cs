/*
 * Drives the CPU, GPU, drive, sensors and power widget view models through a TestSession with
 * ImmediateMarshaller, so each Publish updates the view model at once and its formatted text can
 * be checked on the next line. Snapshot fills every list it is not given with an empty one. Cpu
 * builds a fixed reading whose clock, per-core loads and package power the assertions rely on.
 */
using FenveVex.Core.Models;
using FenveVex.Widgets.Cpu;
using FenveVex.Widgets.Drive;
using FenveVex.Widgets.Gpu;
using FenveVex.Widgets.Power;
using FenveVex.Widgets.Sensors;
using Xunit;

namespace FenveVex.Tests.Widgets;

public sealed class HardwareWidgetTests
{
    private readonly TestSession _session = new();
    private readonly ImmediateMarshaller _ui = new();

    private static MetricsSnapshot Snapshot(CpuReading? cpu = null, IReadOnlyList<GpuReading>? gpus = null,
        IReadOnlyList<DriveReading>? drives = null, IReadOnlyList<SensorReading>? sensors = null, string? hint = null)
        => new(DateTimeOffset.Now, cpu, null, gpus ?? [], drives ?? [], [], sensors ?? [], hint);

    /// <summary>
    /// Fixes clock at 3600 MHz, per-core loads at 10 and 90, and package power at 65 W; only
    /// temperature and load vary between tests.
    /// </summary>
    private static CpuReading Cpu(double? temperature, double? load = 42.4) =>
        new("AMD Ryzen 7 5800X", load, 3600, temperature, null, 0, [10, 90], PackagePowerW: 65);

    [Fact]
    public void CpuShowsLoadTemperatureCoresAndTheDriverBanner()
    {
        var vm = new CpuViewModel(_ui, new CpuSettings());
        vm.Activate(_session);
        _session.Publish(Snapshot(Cpu(61), hint: "driver missing"));

        // 42.4 rounds to 42%, 3600 MHz shows as 3.60 GHz, and a missing fan value shows as a dash.
        Assert.Equal("42%", vm.LoadText);
        Assert.Equal("61°C", vm.TempText);
        Assert.Equal("3.60 GHz · 61°C", vm.HeaderText);
        Assert.Equal("65.0 W", vm.PowerText);
        Assert.Equal("—", vm.FanText);
        Assert.Equal(new[] { 10.0, 90.0 }, vm.Cores.Select(c => c.Load));
        // Two per-core entries give 2 threads, and the maximum is the larger load, 90.
        Assert.Equal("2 threads · max 90%", vm.CoresSummary);
        Assert.True(vm.HasDriverHint);
        Assert.Equal("driver missing", vm.DriverHint);
    }

    [Theory]
    [InlineData(84.9, false, "")]
    [InlineData(85, true, "HOT 85°C")]
    public void CpuAlertsAtItsThreshold(double temperature, bool alert, string text)
    {
        var vm = new CpuViewModel(_ui, new CpuSettings());
        vm.Activate(_session);
        _session.Publish(Snapshot(Cpu(temperature)));
        Assert.Equal(alert, vm.IsTempAlert);
        Assert.Equal(text, vm.AlertText);
    }

    [Fact]
    public void CpuShowsMissingValuesAsDashesAndFahrenheitWhenAsked()
    {
        var vm = new CpuViewModel(_ui, new CpuSettings { UseFahrenheit = true });
        vm.Activate(_session);
        _session.Publish(Snapshot(Cpu(null, load: null) with { ClockMhz = null, PackagePowerW = null }));
        // A null load shows as 0%, while null temperature, clock and power each show a dash.
        Assert.Equal(("0%", "—", "—", "—"), (vm.LoadText, vm.TempText, vm.ClockText, vm.PowerText));

        _session.Publish(Snapshot(Cpu(25)));
        // 25 °C becomes 77 °F: 25 × 9 / 5 + 32.
        Assert.Equal("77°F", vm.TempText);
    }

    [Fact]
    public void GpuIsPickedByIndexAndItsVramHistoryGrows()
    {
        // With GpuIndex 5 and an alert threshold of 80, every expected value below comes from the
        // second reading, whose name loses its first word.
        var vm = new GpuViewModel(_ui, new GpuSettings { GpuIndex = 5, TempAlertC = 80 });
        vm.Activate(_session);
        var gpus = new[]
        {
            new GpuReading("Intel UHD", 5, 10, null, null, 40, null, null),
            new GpuReading("NVIDIA GeForce RTX 4070", 55, null, 2500, 10000, 81, 1.05, 30, 3.0 * 1024 * 1024 * 1024, 12.0 * 1024 * 1024 * 1024),
        };
        _session.Publish(Snapshot(gpus: gpus));
        _session.Publish(Snapshot(gpus: gpus));

        Assert.Equal("GeForce RTX 4070", vm.NameText);
        Assert.Equal("55%", vm.LoadText);
        // 3 GiB used of 12 GiB gives 25%, and each of the two publishes adds one point to the
        // history.
        Assert.Equal("3 GB / 12 GB", vm.VramText);
        Assert.Equal("25%", vm.VramPercentText);
        Assert.Equal(new[] { 25.0, 25.0 }, vm.VramHistory);
        // 81° is above the threshold of 80 set here, so the alert shows.
        Assert.Equal("HOT 81°", vm.AlertText);

        Assert.True(vm.ShowSparkline);
        vm.ToggleSparklineCommand.Execute(null);
        Assert.False(vm.ShowSparkline);
    }

    [Fact]
    public void DriveRowsFlagLowSpaceAndUpdateInPlace()
    {
        var vm = new DriveViewModel(_ui, new DriveSettings());
        vm.Activate(_session);
        const double gb = 1024.0 * 1024 * 1024;
        // C: has 5 of 100 GB free, so it is 95% used and flagged low, while D: at half full is
        // not. A read rate of 1024 bytes/s shows as 1 KB/s, and the trailing backslash is dropped
        // from each name.
        _session.Publish(Snapshot(drives: [new DriveReading(@"C:\", 100 * gb, 95 * gb, 5 * gb, 1024, 0), new DriveReading(@"D:\", 100 * gb, 50 * gb, 50 * gb, 0, 0)]));
        var rows = vm.Drives;

        Assert.True(vm.HasData);
        Assert.Equal(new[] { "C:", "D:" }, rows.Select(r => r.Name));
        Assert.Equal(("95%", "5 GB available", true), (rows[0].UsedText, rows[0].FreeText, rows[0].IsLow));
        Assert.False(rows[1].IsLow);
        Assert.Equal("1 KB/s", vm.ReadText);

        _session.Publish(Snapshot(drives: [new DriveReading(@"C:\", 100 * gb, 60 * gb, 40 * gb, 0, 0), new DriveReading(@"D:\", 100 * gb, 50 * gb, 50 * gb, 0, 0)]));
        // The same row collection is kept, and the C: row updates in place, clearing its low flag
        // at 40 GB free.
        Assert.Same(rows, vm.Drives);
        Assert.False(rows[0].IsLow);
    }

    [Fact]
    public void SensorsListTemperaturesHottestFirstAndTheFanPeak()
    {
        var vm = new SensorsViewModel(_ui, new SensorsSettings());
        vm.Activate(_session);
        // The approximate flag puts ≈ before the CPU temperature. Sensor temperatures are listed
        // hottest first, 72 then 50, while the GPU's 70 is reported on its own. The 1530 rpm fan
        // shows as 1.5k, and the stopped fan is left out of Fans.
        _session.Publish(Snapshot(Cpu(50) with { ApproximateTemperature = true },
            gpus: [new GpuReading("GPU", null, null, null, null, 70, null, null)],
            sensors: [new("CPU", "Core", "temperature", 50), new("Board", "VRM", "temperature", 72), new("Board", "CPU Fan", "fan", 1530), new("Board", "Case Fan", "fan", 0)]));

        Assert.StartsWith("≈", vm.CpuTempText);
        Assert.Equal(70, vm.GpuTempPercent);
        Assert.Equal(new[] { 72.0, 50.0 }, vm.Temperatures.Select(t => t.Percent));
        Assert.Equal("1.5k", vm.FanText);
        Assert.Single(vm.Fans);
    }

    [Fact]
    public void PowerRowsAddTheCpuPackageAndExplainMissingBoardPower()
    {
        var vm = new PowerViewModel(_ui, new PowerSettings());
        vm.Activate(_session);
        // The CPU row comes from the reading's package power, 65.0 W, and is listed before the 180
        // W sensor row. The unverified-scope GPU power leads to a hint that the device's total
        // board power is unavailable.
        _session.Publish(Snapshot(Cpu(50), sensors: [new("GPU · RX 7800", "Package power (scope unverified)", "power", 180)]));

        Assert.Equal(new[] { ("CPU", "Package", "65.0 W"), ("GPU · RX 7800", "Package power (scope unverified)", "180.0 W") },
            vm.Power.Select(r => (r.Device, r.Name, r.ValueText)));
        Assert.Equal("GPU · RX 7800: total board power unavailable. Chip/package readings cover a different scope.", vm.BoardHint);
        Assert.StartsWith("Total PC power unavailable", vm.PowerHint);
    }
}
