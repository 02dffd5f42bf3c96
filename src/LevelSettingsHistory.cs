namespace MegabonkLevels;

/// <summary>Undo and redo over editing the whole settings record rather than
/// one control, so rebinding a field or restoring saved settings can be undone
/// with the same history, and modification is one comparison.</summary>
public sealed class LevelSettingsHistory
{
    /// <summary>
    /// Each stack holds whole settings records, so undoing restores every field of one Apply at
    /// once.
    /// </summary>
    private readonly Stack<LevelFile> _undo = new();
    private readonly Stack<LevelFile> _redo = new();
    private LevelFile _saved;

    /// <summary>
    /// Starting state counts as saved, so a new history is not dirty.
    /// </summary>
    public LevelSettingsHistory(LevelFile initial)
    {
        // Edits are kept out of this in-memory settings record.
        Current = (_saved = initial with { Edits = Array.Empty<EditOp>() });
    }

    public LevelFile Current { get; private set; }
    /// <param name="hasEdits">Whether placement edits currently exist. Those
    /// edits carry coordinates that are wrong on a changed terrain, so changing
    /// a generation field while any exist is refused; the caller states this
    /// because the settings record holds no edits.</param>
    public void Apply(string field, string value, bool hasEdits = false)
    {
        // A stand-in edit makes a generation change refused while real edits
        // exist; the result carries none.
        var updated = LevelSettings.Change(Current with
            { Edits = hasEdits ? new EditOp[1] : Array.Empty<EditOp>() },
            field, value) with { Edits = Array.Empty<EditOp>() };
        // An Apply that changes nothing adds no undo step and keeps the redo stack.
        if (updated.Equals(Current)) { return; }
        _undo.Push(Current);
        Current = updated;
        // A new change after undoing drops the redo branch.
        _redo.Clear();
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>
    /// Compared by record equality, so undoing back to the saved record clears Dirty.
    /// </summary>
    public bool Dirty => !Current.Equals(_saved);

    public bool Undo()
    {
        if (!CanUndo) { return false; }
        _redo.Push(Current);
        Current = _undo.Pop();
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) { return false; }
        _undo.Push(Current);
        Current = _redo.Pop();
        return true;
    }

    /// <summary>
    /// Only moves the marker; undo and redo history stays.
    /// </summary>
    public void MarkSaved() => _saved = Current;
}
