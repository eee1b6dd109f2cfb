using FenveVex.Core.Mvvm;

namespace FenveVex.Widgets.Cpu;

/// <summary>One logical-core row for the per-core panel (a load ring plus a clock reading).</summary>
public sealed class CoreItem : ObservableObject
{
    private string _name = "C";
    private double _load;
    private double _clockMhz;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public double Load
    {
        get => _load;
        set => SetProperty(ref _load, value);
    }

    public double ClockMhz
    {
        get => _clockMhz;
        set => SetProperty(ref _clockMhz, value);
    }
}
