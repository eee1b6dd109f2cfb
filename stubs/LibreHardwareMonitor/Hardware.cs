// Stand-in for the LibreHardwareMonitor hardware library (a device reader that NuGet does not
// serve here): only the members DeskStats calls. Computer opens and finds no hardware, so the
// metrics service runs on its own samplers and the counter fallback.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    int Index { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    /// <summary>The hardware found by <see cref="Open"/>: none in this stand-in.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }
    public void Close() => Hardware.Clear();
}
