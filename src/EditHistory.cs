/*
 * Keeps the ordered list of applied edits plus a stack of undone ones. Undo moves the newest edit
 * from the list to the stack, and redo puts it back. Applying a new edit clears the stack,
 * dropping the undone branch.
 */
using System.Collections.Generic;

namespace MegabonkLevels
{
    public sealed class EditHistory
    {
        public EditHistory(IReadOnlyList<EditOp>? seed = null)
        {
            // The seed is copied, so new edits are appended after any preloaded ops.
            _current = seed != null ? new List<EditOp>(seed) : new List<EditOp>();
        }

        public IReadOnlyList<EditOp> CurrentEdits => _current;
        public bool CanUndo => _current.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public void Apply(EditOp op)
        {
            _current.Add(op);
            _redo.Clear();
        }

        public EditOp Undo()
        {
            // On an empty list Undo returns default(EditOp) and changes nothing; Redo does the
            // same on an empty stack.
            if (_current.Count == 0)
                return default;
            EditOp op = _current[_current.Count - 1];
            _current.RemoveAt(_current.Count - 1);
            _redo.Push(op);
            return op;
        }

        public EditOp Redo()
        {
            if (_redo.Count == 0)
                return default;
            EditOp op = _redo.Pop();
            _current.Add(op);
            return op;
        }

        private readonly List<EditOp> _current;
        private readonly Stack<EditOp> _redo = new Stack<EditOp>();
    }
}
