/*
 * Wraps an async delegate as a WPF command that will not start a second run while one is still in
 * flight. Execute checks CanExecute, sets IsExecuting, creates a new cancellation source for the
 * run, and clears both in a finally block once the delegate's task ends. Cancel signals that
 * source only while a run is active. Every change of IsExecuting asks CommandManager to requery,
 * so bound controls re-read CanExecute and disable or re-enable themselves.
 */
using System.Windows.Input;

namespace BrandInstaller.Infrastructure;

/// <summary>
/// <see cref="ICommand"/> backed by an async delegate, with re-entrancy protection.
///
/// <see cref="IsExecuting"/> keeps <c>CanExecute</c> false for the whole run; <see cref="Cancel"/>
/// cancels the running delegate through its <see cref="CancellationTokenSource"/>.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<CancellationToken, Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Non-null only between the start of a run and its finally block, so calling Cancel while idle
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<CancellationToken, Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool IsExecuting
    {
        get => _isExecuting;
        private set
        {
            if (_isExecuting == value) return;
            _isExecuting = value;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The optional predicate is consulted only while idle; when none was supplied, the command is
    /// enabled whenever no run is active.
    /// </summary>
    public bool CanExecute(object? parameter) => !IsExecuting && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;

        IsExecuting = true;
        _cts = new CancellationTokenSource();
        try
        {
            await _execute(_cts.Token);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            IsExecuting = false;
        }
    }

    public void Cancel() => _cts?.Cancel();
}
