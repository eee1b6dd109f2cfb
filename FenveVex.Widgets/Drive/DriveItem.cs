/*
 * Holds one drive's display values as bindable properties. Every setter goes through
 * ObservableObject.SetProperty, so each assignment from whatever fills the item reaches bound
 * views as a property change. UsedPercent is the numeric fill level. UsedText, FreeText, TotalText
 * and IoText are ready-formatted strings, and IsLow is a flag the producer decides.
 */
using FenveVex.Core.Mvvm;

namespace FenveVex.Widgets.Drive;

public sealed class DriveItem : ObservableObject
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private double _usedPercent;
    private bool _isLow;
    private string _usedText = string.Empty;
    private string _freeText = string.Empty;
    private string _totalText = string.Empty;
    private string _ioText = string.Empty;

    public double UsedPercent
    {
        get => _usedPercent;
        set => SetProperty(ref _usedPercent, value);
    }

    public string UsedText
    {
        get => _usedText;
        set => SetProperty(ref _usedText, value);
    }

    public string FreeText
    {
        get => _freeText;
        set => SetProperty(ref _freeText, value);
    }

    public bool IsLow
    {
        get => _isLow;
        set => SetProperty(ref _isLow, value);
    }

    public string TotalText
    {
        get => _totalText;
        set => SetProperty(ref _totalText, value);
    }

    public string IoText
    {
        get => _ioText;
        set => SetProperty(ref _ioText, value);
    }
}
