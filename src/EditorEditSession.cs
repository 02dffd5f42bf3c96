/*
 * Stores the command plan for each applied edit on undo and redo stacks, while an EditHistory
 * mirrors the same moves to keep the list of current edits. Every change goes through the caller's
 * live apply callback first. The stacks and history move only when every callback reports success.
 */
using System;
using System.Collections.Generic;

namespace MegabonkLevels
{
    public sealed class EditorEditSession
    {
        public EditorEditSession(IReadOnlyList<EditOp>? seed = null)
        {
            _history = new EditHistory(seed);
        }

        public IReadOnlyList<EditOp> CurrentEdits => _history.CurrentEdits;
        /// <summary>
        /// Seed edits have no plan, so they appear in CurrentEdits but cannot be undone here.
        /// </summary>
        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public bool Apply(EditCommandPlan plan, Func<EditOp, bool> applyLive)
        {
            if (!applyLive(plan.OriginalOp))
                return false;
            _history.Apply(plan.OriginalOp);
            _undo.Push(plan);
            _redo.Clear();
            return true;
        }

        public bool Undo(Func<EditOp, bool> applyLive)
        {
            if (_undo.Count == 0)
                return false;
            // Peek, not Pop: if any undo op fails, the stacks and history stay as they were and
            // the plan remains on top.
            var plan = _undo.Peek();
            foreach (var op in plan.UndoOps)
            {
                if (!applyLive(op))
                    return false;
            }
            _undo.Pop();
            _redo.Push(plan);
            // Each plan added one op to the history, so removing one history entry keeps the two
            // in step.
            _history.Undo();
            return true;
        }

        public bool Redo(Func<EditOp, bool> applyLive)
        {
            if (_redo.Count == 0)
                return false;
            var plan = _redo.Peek();
            foreach (var op in plan.RedoOpsAfterUndo)
            {
                if (!applyLive(op))
                    return false;
            }
            _redo.Pop();
            _undo.Push(plan);
            _history.Redo();
            return true;
        }

        private readonly EditHistory _history;
        private readonly Stack<EditCommandPlan> _undo = new Stack<EditCommandPlan>();
        private readonly Stack<EditCommandPlan> _redo = new Stack<EditCommandPlan>();
    }
}
