using System.Threading.Tasks;

namespace FinanceApp.Services;

/// <summary>
/// Holds at most one undoable action; registering a new one expires the previous one.
/// </summary>
public static class UndoService
{
    private static readonly object _lock = new();
    private static UndoAction? _pending;

    public static event Action<UndoAction>? ActionRegistered;
    public static event Action? ActionUndone;
    public static event Action? ActionExpired;

    public static UndoAction? Pending
    {
        get { lock (_lock) { return _pending; } }
    }

    /// <summary>Register an action that can be undone, replacing any pending one.</summary>
    public static void Register(string description, Func<Task> reverse)
    {
        UndoAction? old;
        var action = new UndoAction { Description = description, Reverse = reverse };
        // Only the swap happens under the lock; events fire outside it so handlers can call back
        // into this class without deadlocking.
        lock (_lock)
        {
            old = _pending;
            _pending = action;
        }
        if (old != null) ActionExpired?.Invoke();
        ActionRegistered?.Invoke(action);
    }

    /// <summary>Fire the reverse function and clear the pending action.</summary>
    public static async Task<bool> UndoLastAsync()
    {
        UndoAction? action;
        // Taking and clearing the action in one locked step means two concurrent calls cannot both
        // reverse the same action.
        lock (_lock) { action = _pending; _pending = null; }
        if (action == null) return false;

        // ActionUndone still fires and true is returned even when the reverse throws.
        try { await action.Reverse(); }
        catch { /* reverse failed — state may be inconsistent but don't crash */ }

        ActionUndone?.Invoke();
        return true;
    }

    /// <summary>Discard the pending action without reversing it.</summary>
    public static void Clear()
    {
        UndoAction? old;
        lock (_lock) { old = _pending; _pending = null; }
        if (old != null) ActionExpired?.Invoke();
    }

    public sealed class UndoAction
    {
        public string Description { get; init; } = "";
        public Func<Task> Reverse { get; init; } = () => Task.CompletedTask;
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
    }
}
