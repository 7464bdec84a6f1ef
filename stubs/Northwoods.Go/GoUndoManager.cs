// Stand-in for GoDiagram's GoUndoManager: records the document's changes in transactions and undoes
// or redoes them through GoDocument.ChangeValue.
using System.Collections.Generic;

namespace Northwoods.Go
{
    public class GoUndoManager
    {
        readonly List<CompoundEdit> _edits = new List<CompoundEdit>();
        int _undoIndex = -1;
        CompoundEdit _current;

        internal GoDocument Document { get; set; }
        internal bool IsUndoingRedoing { get; private set; }

        /// <summary>The edit collecting the changes of the open transaction, or null.</summary>
        public IGoUndoableEdit CurrentEdit => _current;

        public int TransactionLevel { get; private set; }

        public bool CanUndo => Document != null && TransactionLevel == 0 && _undoIndex >= 0;
        public bool CanRedo => Document != null && TransactionLevel == 0 && _undoIndex + 1 < _edits.Count;

        public string EditToUndo => CanUndo ? _edits[_undoIndex].PresentationName : null;
        public string EditToRedo => CanRedo ? _edits[_undoIndex + 1].PresentationName : null;

        public bool StartTransaction()
        {
            TransactionLevel++;
            EnsureCurrentEdit();
            return true;
        }

        internal void EnsureCurrentEdit()
        {
            if (_current == null)
                _current = new CompoundEdit();
        }

        public bool FinishTransaction(string tname)
        {
            return EndTransaction(true, tname, tname);
        }

        /// <summary>Closes one transaction level. Closing the outermost one stores the collected
        /// changes as one edit (commit) or reverts them (no commit).</summary>
        public virtual bool EndTransaction(bool commit, string tname, string pname)
        {
            if (TransactionLevel > 0)
                TransactionLevel--;
            if (TransactionLevel > 0 || _current == null)
                return false;
            CompoundEdit edit = _current;
            _current = null;
            if (edit.Changes.Count == 0)
                return false;
            if (!commit)
            {
                Apply(edit, true);
                return false;
            }
            edit.PresentationName = pname ?? tname;
            _edits.RemoveRange(_undoIndex + 1, _edits.Count - _undoIndex - 1);
            _edits.Add(edit);
            _undoIndex = _edits.Count - 1;
            return true;
        }

        public virtual void DocumentChanged(object sender, GoChangedEventArgs e)
        {
            if (IsUndoingRedoing || Document == null || !Document.IsUndoable(e.Hint, e.SubHint, e.Object))
                return;
            EnsureCurrentEdit();
            _current.Changes.Add(e);
        }

        public virtual void Undo()
        {
            if (!CanUndo)
                return;
            Apply(_edits[_undoIndex], true);
            _undoIndex--;
            Finish(GoDocument.FinishedUndo);
        }

        public virtual void Redo()
        {
            if (!CanRedo)
                return;
            _undoIndex++;
            Apply(_edits[_undoIndex], false);
            Finish(GoDocument.FinishedRedo);
        }

        void Apply(CompoundEdit edit, bool undo)
        {
            IsUndoingRedoing = true;
            try
            {
                List<GoChangedEventArgs> changes = edit.Changes;
                if (undo)
                {
                    for (int i = changes.Count - 1; i >= 0; i--)
                        Document.ChangeValue(changes[i], true);
                }
                else
                {
                    foreach (GoChangedEventArgs e in changes)
                        Document.ChangeValue(e, false);
                }
            }
            finally
            {
                IsUndoingRedoing = false;
            }
        }

        void Finish(int hint)
        {
            Document.IsModified = true;
            Document.RaiseChanged(hint, 0, null, 0, null, GoDocument.NullRect, 0, null, GoDocument.NullRect);
        }

        /// <summary>Forgets all edits and any open transaction.</summary>
        public virtual void Clear()
        {
            _edits.Clear();
            _undoIndex = -1;
            _current = null;
            TransactionLevel = 0;
        }

        class CompoundEdit : IGoUndoableEdit
        {
            public readonly List<GoChangedEventArgs> Changes = new List<GoChangedEventArgs>();
            public string PresentationName { get; set; }
        }
    }
}
