/*
 * A command over an asynchronous action: Execute starts the task and awaits it, so its
 * continuations run on the caller's synchronization context (the UI thread in the app) and a
 * task that completes synchronously has finished when Execute returns.
 */
using System.Windows.Input;

namespace PortWho.Presentation.Mvvm;

/// <summary>An <see cref="ICommand"/> that runs an asynchronous action, guarded by a predicate.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// ICommand.Execute returns void, so the task is awaited here rather than dropped: a failure
    /// the action does not handle surfaces on the UI thread's unhandled-exception path instead of
    /// vanishing with an unobserved task.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();

    /// <summary>Tells the view to ask <see cref="CanExecute"/> again.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
