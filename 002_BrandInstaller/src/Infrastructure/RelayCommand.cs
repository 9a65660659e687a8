/*
 * Adapts delegates to WPF's ICommand. Execute calls the stored action. CanExecute returns true
 * when no predicate was given. Availability changes are routed through CommandManager, so WPF
 * re-queries every bound command on its own triggers or when RaiseCanExecuteChanged forces a
 * requery.
 */
using System.Windows.Input;

namespace BrandInstaller.Infrastructure;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps parameterless delegates so they ignore the command parameter; a null predicate stays
    /// null, leaving the command always enabled.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is not null ? _ => canExecute() : null)
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        // Subscribers are attached to CommandManager.RequerySuggested rather than held by this
        // command.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
