/*
 * Keeps undo and redo snapshots of a state type T on two stacks. Record saves the state from
 * before an edit and drops the redo branch. Undo and Redo push the caller's current state onto the
 * opposite stack and return the popped snapshot.
 */
namespace LormeVel.Core;

public sealed class EditHistory<T>
{
    readonly Stack<T> _undo = new();
    readonly Stack<T> _redo = new();

    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count != 0;
    public bool CanRedo => _redo.Count != 0;

    public void Record(T before)
    {
        _undo.Push(before);
        _redo.Clear();
    }

    /// <summary>
    /// Stack.Pop throws InvalidOperationException when empty, so callers check CanUndo first; Redo
    /// likewise needs CanRedo.
    /// </summary>
    public T Undo(T current)
    {
        var previous = _undo.Pop();
        _redo.Push(current);
        return previous;
    }

    public T Redo(T current)
    {
        var next = _redo.Pop();
        _undo.Push(current);
        return next;
    }
    public T[] UndoStates() => [.. _undo];
    public T[] RedoStates() => [.. _redo];
    public void Restore(IEnumerable<T> undo, IEnumerable<T> redo)
    {
        var restoredUndo = undo.ToArray(); var restoredRedo = redo.ToArray(); Clear();
        // The inputs are arrays taken before Clear, and they are pushed in reverse so their first
        // element ends on top. That matches the top-first order of UndoStates and RedoStates, so
        // passing those results back rebuilds the same stacks.
        foreach (var state in restoredUndo.Reverse()) _undo.Push(state);
        foreach (var state in restoredRedo.Reverse()) _redo.Push(state);
    }
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
