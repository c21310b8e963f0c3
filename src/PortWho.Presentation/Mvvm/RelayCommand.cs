/*
 * Commands over plain delegates: RelayCommand runs an Action and asks an optional Func<bool>
 * whether it may run; RelayCommand<T> runs an Action<T> with the command parameter. Neither
 * re-evaluates on its own: the owner calls NotifyCanExecuteChanged whenever the predicate's inputs
 * change, and the view then asks CanExecute again.
 */
using System.Windows.Input;

namespace PortWho.Presentation.Mvvm;

/// <summary>An <see cref="ICommand"/> that runs an action, optionally guarded by a predicate.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>Without a predicate the command can always run.</summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// Runs the action without consulting the predicate: the view only invokes an enabled command,
    /// and the owners' predicates guard the state their actions rely on.
    /// </summary>
    public void Execute(object? parameter) => _execute();

    /// <summary>Tells the view to ask <see cref="CanExecute"/> again.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>An <see cref="ICommand"/> that runs an action with the command parameter.</summary>
/// <typeparam name="T">The parameter type; a view passes a value of exactly this type.</typeparam>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;

    public RelayCommand(Action<T> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
    }

    /// <summary>Never raised: with no predicate the answer of CanExecute never changes.</summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute((T)parameter!);
}
