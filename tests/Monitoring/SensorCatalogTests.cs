/*
 * Feeds hand-built fake devices to SensorCatalog's readers to check how raw sensors become CPU,
 * GPU, RAM and sensor-list readings. Sensor and Device are minimal fakes of the ISensor and
 * IHardware interfaces, and Device.Update does nothing. Every reading therefore depends only on
 * the values fixed in each test. The tests cover which sensor each field prefers, unit
 * conversions, NaN handling, and which sensors the flat list keeps, renames and orders.
 */
using FenveVex.Monitoring.Hardware;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace FenveVex.Tests.Monitoring;

public sealed class SensorCatalogTests
{
    private sealed record Sensor(string Name, SensorType SensorType, int Index, float? Value) : ISensor;

    private sealed class Device(string name, HardwareType type, params ISensor[] sensors) : IHardware
    {
        public string Name => name;
        public HardwareType HardwareType => type;
        public ISensor[] Sensors => sensors;
        /// <summary>
        /// Defaults to no sub-devices; the sensor-list test sets it through init to nest a chip
        /// under a board.
        /// </summary>
        public IHardware[] SubHardware { get; init; } = [];
        public void Update() { }
    }

    [Fact]
    public void CpuReadingPrefersThePackageTemperatureAndSkipsAggregatesAndHeadroom()
    {
        // The mix tests which sensor feeds each field: the Total load against per-core and Max
        // loads, the Package temperature against a core and the TjMax distance sensor, and a NaN
        // voltage.
        var cpu = new Device("Ryzen", HardwareType.Cpu,
            new Sensor("CPU Total", SensorType.Load, 0, 37),
            new Sensor("CPU Core #1", SensorType.Load, 1, 20),
            new Sensor("CPU Core #2", SensorType.Load, 2, 40),
            new Sensor("CPU Core Max", SensorType.Load, 3, 40),
            new Sensor("Core #1 Distance to TjMax", SensorType.Temperature, 0, 30),
            new Sensor("Core #1", SensorType.Temperature, 1, 55),
            new Sensor("CPU Package", SensorType.Temperature, 2, 61),
            new Sensor("Core #1", SensorType.Clock, 0, 3000),
            new Sensor("Core #2", SensorType.Clock, 1, 4000),
            new Sensor("Package", SensorType.Power, 0, 45),
            new Sensor("Core", SensorType.Voltage, 0, float.NaN));

        var reading = SensorCatalog.ReadCpu(cpu, board: null)!;

        // Load 37 comes from the Total sensor; the per-core list keeps the numbered cores, 20 and
        // 40, but not the Max sensor's 40.
        Assert.Equal(37, reading.Load);
        Assert.Equal(new double[] { 20, 40 }, reading.PerCoreLoad);
        Assert.Equal(61, reading.TemperatureC);
        // 3500 is the mean of the two core clocks: (3000 + 4000) / 2.
        Assert.Equal(3500, reading.ClockMhz);
        Assert.Equal(45, reading.PackagePowerW);
        // A NaN sensor value comes out as null.
        Assert.Null(reading.Voltage);
    }

    [Fact]
    public void GpuAndRamValuesAreConvertedToBytesAndPercent()
    {
        var gpu = SensorCatalog.ReadGpu(new Device("RTX", HardwareType.GpuNvidia,
            new Sensor("GPU Core", SensorType.Load, 0, 50),
            new Sensor("GPU Memory Used", SensorType.SmallData, 0, 2048),
            new Sensor("GPU Memory Total", SensorType.SmallData, 1, 8192),
            new Sensor("GPU Core", SensorType.Temperature, 0, 70)))!;
        // VRAM load is used over total, 2048 / 8192 = 25%, and the total is taken as megabytes and
        // multiplied by 1024 twice to give bytes.
        Assert.Equal(25, gpu.VramLoad);
        Assert.Equal(8192.0 * 1024 * 1024, gpu.VramTotalBytes);
        Assert.Equal(70, gpu.TemperatureC);

        var ram = SensorCatalog.ReadRam(new Device("Memory", HardwareType.Memory,
            new Sensor("Memory", SensorType.Load, 0, 50),
            new Sensor("Memory Used", SensorType.Data, 0, 4),
            new Sensor("Memory Available", SensorType.Data, 1, 12)))!;
        // Total RAM is used plus available, 4 + 12 = 16, times 1024³ bytes. The used percent, 25,
        // is 4 / 16 and not the load sensor's 50. With no virtual memory sensors, the virtual
        // total stays null.
        Assert.Equal(16.0 * 1073741824, ram.TotalBytes);
        Assert.Equal(25, ram.UsedPercent);
        Assert.Null(ram.VirtualTotalBytes);
    }

    [Fact]
    public void SensorsKeepRealReadingsAndLabelAnUnverifiedAmdPackagePower()
    {
        // Only three entries are expected, in the order CPU, GPU, board. The board's own fan
        // reading 0 and the GPU hot spot at 200 are absent, while the fan on the nested chip is
        // kept under the Board group. The GPU power sensor is renamed to mark its scope as
        // unverified and grouped under the device name.
        var sensors = SensorCatalog.ReadSensors(
        [
            new Device("Board", HardwareType.Motherboard, new Sensor("Fan #1", SensorType.Fan, 0, 0))
            {
                SubHardware = [new Device("Nuvoton", HardwareType.SuperIO, new Sensor("CPU Fan", SensorType.Fan, 1, 900))]
            },
            new Device("Radeon RX 7800", HardwareType.GpuAmd,
                new Sensor("GPU Package", SensorType.Power, 0, 180),
                new Sensor("GPU Hot Spot", SensorType.Temperature, 0, 200)),
            new Device("Ryzen", HardwareType.Cpu, new Sensor("CPU Package", SensorType.Temperature, 0, 60)),
        ], new AmdPowerTelemetry());

        Assert.Collection(sensors,
            s => Assert.Equal(("CPU", "CPU Package", "temperature"), (s.Group, s.Name, s.Kind)),
            s => Assert.Equal(("GPU · Radeon RX 7800", "Package power (scope unverified)", "power", 180.0), (s.Group, s.Name, s.Kind, s.Value)),
            s => Assert.Equal(("Board", "CPU Fan", "fan"), (s.Group, s.Name, s.Kind)));
    }
}
