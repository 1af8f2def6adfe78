/*
 * Observable contract for the editable list of StackElements and the layout settings they share:
 * height, width, borders and orientation. Adds, removals, clones and moves all act on
 * ListStackElements. StateChanged and GetCurrentStateHash let change tracking detect edits, and
 * BeginBatch and EndBatch bracket a group of edits.
 */
namespace MultiTables.Services {
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using Models;

    public interface IStackElementsService : INotifyPropertyChanged {
        public ObservableCollection<StackElements> ListStackElements { get; }
        public double Height { get; set; }
        public bool IsCombinedWidth { get; set; }
        public double CombinedWidth { get; set; }
        public int BorderRadius { get; set; }
        public int BorderThick { get; set; }
        public bool IsVertical { get; set; }
        public bool IsShowBorder { get; set; }
        public bool IsCustomSelect { get; set; }

        public void AddNewElement();
        public void RemoveElement(Element element);
        public void RemoveList(StackElements list);
        /// <summary>
        /// clearMediaCache defaults to true, so a plain Clear() also drops cached media unless
        /// false is passed.
        /// </summary>
        public void Clear(bool clearMediaCache = true);

        // Some functions for canceling / redoing
        public int GetCurrentStateHash();
        public event Action StateChanged;
        /// <summary>IsVerticalが変更された時に発火するイベント。引数は変更後の新しい値。</summary>
        public event Action<bool> IsVerticalChanged;
        /// <summary>
        /// The overload that takes insertToEnd chooses where the copy goes; this one leaves
        /// placement to the implementation.
        /// </summary>
        public void CloneStackElement(StackElements obj);
        public void CloneStackElement(StackElements obj, bool insertToEnd);
        public void MoveStackElement(int oldIndex, int newIndex);
        public void ForceRerenderAll();

        public void BeginBatch();  // 「明示的開始」
        public void EndBatch();    // 「明示的終了」
    }

}
