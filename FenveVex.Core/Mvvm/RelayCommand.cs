/*
 * Wraps delegates as ICommand implementations so bindings can run an action and ask whether it may
 * run. Both forms treat a missing predicate as always enabled. CanExecuteChanged fires only when
 * the owner calls NotifyCanExecuteChanged, so it must be called after any state the predicate
 * reads has changed.
 */
using System.Windows.Input;

namespace FenveVex.Core.Mvvm;

/// <summary>Synchronous ICommand bound to delegates (no toolkit dependency).</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A null action is rejected here rather than failing later on first Execute.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate this returns true.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Typed RelayCommand with a single parameter.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Predicate<T?>? _canExecute;

    public RelayCommand(Action<T?> execute, Predicate<T?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A null parameter becomes default(T), e.g. 0 for int; any other value is cast directly, so an
    /// argument of another type throws InvalidCastException.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is null ? default : (T)parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter is null ? default : (T)parameter);

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
