/*
 * Adapts delegates to ICommand and notifies bound controls when they should ask CanExecute again.
 * Every CanExecuteChanged handler of every instance goes into one static list, together with the
 * synchronization context that was current when it subscribed. Raise copies the matching entries
 * and calls each handler on that context. Requery reaches every command, and
 * RaiseCanExecuteChanged reaches only this one.
 */
using System.Windows.Input;

namespace MelleVo.Core.ViewModels;

/// <summary>
/// Command over a delegate. Controls bound to it hear CanExecuteChanged whenever a view model
/// raises PropertyChanged (<see cref="Requery"/>), on the thread they subscribed from.
/// </summary>
public class RelayCommand : ICommand
{
    /// <summary>
    /// Shared by all instances and guarded by locking on itself; an entry stays until its handler
    /// unsubscribes.
    /// </summary>
    private static readonly List<(RelayCommand Command, EventHandler Handler, SynchronizationContext? Context)> _subscribers = new();

    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    protected RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { if (value != null) lock (_subscribers) _subscribers.Add((this, value, SynchronizationContext.Current)); }
        remove
        {
            lock (_subscribers)
            {
                // Removes only the first matching entry, so a handler added twice needs two
                // removals.
                int i = _subscribers.FindIndex(s => s.Command == this && s.Handler == value);
                if (i >= 0) _subscribers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// With no predicate the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => Raise(this);

    /// <summary>Asks every bound RelayCommand to check CanExecute again.</summary>
    public static void Requery() => Raise(null);

    private static void Raise(RelayCommand? only)
    {
        (RelayCommand Command, EventHandler Handler, SynchronizationContext? Context)[] snapshot;
        // The copy lets handlers subscribe or unsubscribe during the raise, and they run outside
        // the lock.
        lock (_subscribers) snapshot = _subscribers.Where(s => only == null || s.Command == only).ToArray();
        foreach (var (command, handler, context) in snapshot)
        {
            // A handler subscribed with no context, or on the current one, runs at once; any other
            // is posted and may run after Raise returns.
            if (context == null || context == SynchronizationContext.Current)
                handler(command, EventArgs.Empty);
            else
                context.Post(_ => handler(command, EventArgs.Empty), null);
        }
    }
}

/// <summary>Command whose parameter is a <typeparamref name="T"/>.</summary>
public class RelayCommand<T> : RelayCommand
{
    /// <summary>
    /// A parameter that is not a T, such as null, reaches the delegates as default(T).
    /// </summary>
    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
        : base(p => execute(p is T t ? t : default), canExecute == null ? null : p => canExecute(p is T t ? t : default))
    {
    }
}
