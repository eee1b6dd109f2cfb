using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenveVex.Core.Mvvm;

/// <summary>
/// Minimal INotifyPropertyChanged base. Kept dependency-free (no CommunityToolkit)
/// so FenveVex.Core stays a pure, portable assembly.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Sets a backing field and raises PropertyChanged only when the value differs.</summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default equality for T, so records compare by value. An equal value leaves the
        // field as it is, raises no event and returns false.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Raise multiple dependent properties at once (e.g. after a bulk refresh).</summary>
    protected void OnPropertiesChanged(params string[] propertyNames)
    {
        // With no subscribers, no event args are allocated.
        if (PropertyChanged is null) return;
        foreach (var name in propertyNames)
            PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
}
