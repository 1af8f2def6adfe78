/*
 * Undo/redo contract with availability flags, a HistoryChanged event and a call that clears the
 * history.
 */
namespace MultiTables.Services {
    public interface IUndoRedoService {
        public bool CanUndo { get; }
        public bool CanRedo { get; }

        event Action HistoryChanged;

        public void Undo();
        public void Redo();
        public void ResetHistory();
    }
}
