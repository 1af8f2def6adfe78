/*
 * Records undo and redo history for the stack document by taking full copies of the stacks and the
 * shared settings. Change notifications from the stack service restart a 350 ms timer. When the
 * timer fires, the current copy is compared with the last recorded one and, if they differ, the
 * previous copy is pushed onto the undo list. Undo and Redo first record any pending change, then
 * swap the current copy with the one from the other list and load it into the service while change
 * notifications are ignored. Both lists keep their newest entry at index 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using MultiTables.Models;

namespace MultiTables.Services;

public class UndoRedoService : IUndoRedoService
{
    private readonly IStackElementsService _stackService;
    private readonly ObjectCloner _cloner;
    /// <summary>
    /// Undo keeps at most 50 entries; the 51st push drops the oldest one, which sits at the end.
    /// </summary>
    private const int MaxHistory = 50;
    
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(350);

    private sealed class DocumentSnapshot
    {
        public required List<StackElements> Stacks { get; init; }
        public double Height { get; init; }
        public bool IsCombinedWidth { get; init; }
        public double CombinedWidth { get; init; }
        public bool IsVertical { get; init; }
        public bool IsShowBorder { get; init; }
        public int BorderRadius { get; init; }
        public int BorderThick { get; init; }
    }

    private readonly List<DocumentSnapshot> _undoStack = new();
    private readonly List<DocumentSnapshot> _redoStack = new();
    /// <summary>
    /// Copy of the document as it was after the last recorded change or restore. The next change
    /// pushes this copy, not the new state, onto the undo list.
    /// </summary>
    private DocumentSnapshot? _lastSnapshot;
    private readonly DispatcherTimer _recordTimer;
    /// <summary>
    /// True while a snapshot is being loaded, so the notifications raised by the load itself are
    /// not recorded as edits.
    /// </summary>
    private bool _isApplying;

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public event Action? HistoryChanged;
    
    public UndoRedoService(IStackElementsService stackService, ObjectCloner cloner)
    {
        _stackService = stackService;
        _cloner = cloner;

        _recordTimer = new DispatcherTimer { Interval = Debounce };
        // DispatcherTimer ticks arrive on the UI thread.
        _recordTimer.Tick += (_, _) => RecordPending();

        _stackService.StateChanged += OnDocumentChanged;
        _stackService.PropertyChanged += OnServicePropertyChanged;

        // Baseline for the first change. Without it, the first change would only set the baseline
        // and leave nothing to undo.
        _lastSnapshot = CaptureSnapshot();
    }
    private void OnServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only the shared settings that are part of a snapshot count; other service properties
            // are ignored.
            case nameof(IStackElementsService.Height):
            case nameof(IStackElementsService.IsCombinedWidth):
            case nameof(IStackElementsService.CombinedWidth):
            case nameof(IStackElementsService.IsVertical):
            case nameof(IStackElementsService.IsShowBorder):
            case nameof(IStackElementsService.BorderRadius):
            case nameof(IStackElementsService.BorderThick):
                OnDocumentChanged();
                break;
        }
    }
    private void OnDocumentChanged()
    {
        if (_isApplying) return;
        
        // Restarting the timer turns a burst of edits spaced under 350 ms apart into one undo
        // step.
        _recordTimer.Stop();
        _recordTimer.Start();
    }

    private void RecordPending()
    {
        _recordTimer.Stop();
        if (_isApplying) return;

        var current = CaptureSnapshot();

        if (_lastSnapshot == null)
        {
            _lastSnapshot = current;
            return;
        }

        // Changes that end in the same state, such as a value changed and then changed back,
        // record nothing.
        if (StructuralEquals(_lastSnapshot, current))
            return;

        Push(_undoStack, _lastSnapshot);
        _redoStack.Clear();
        _lastSnapshot = current;
        HistoryChanged?.Invoke();
    }

    public void Undo()
    {
        // Records any change still waiting on the timer first, so Undo reverts that change rather
        // than an older one.
        FlushPendingRecord();
        if (_undoStack.Count == 0) return;

        var previous = _undoStack[0];
        _undoStack.RemoveAt(0);

        var currentCopy = CaptureSnapshot();
        // Redo has no 50-entry cap of its own; every newly recorded change clears it.
        _redoStack.Insert(0, currentCopy);

        ApplySnapshot(previous);
        // A fresh copy is taken after applying because the restored stacks are now live in the
        // service and will be edited, so _lastSnapshot must not share them.
        _lastSnapshot = CaptureSnapshot();
        HistoryChanged?.Invoke();
    }

    public void Redo()
    {
        FlushPendingRecord();
        if (_redoStack.Count == 0) return;

        var next = _redoStack[0];
        _redoStack.RemoveAt(0);

        var currentCopy = CaptureSnapshot();
        Push(_undoStack, currentCopy);

        ApplySnapshot(next);
        _lastSnapshot = CaptureSnapshot();
        HistoryChanged?.Invoke();
    }
    public void ResetHistory()
    {
        _recordTimer.Stop();
        _undoStack.Clear();
        _redoStack.Clear();
        _lastSnapshot = CaptureSnapshot();
        HistoryChanged?.Invoke();
    }

    private void FlushPendingRecord()
    {
        if (_recordTimer.IsEnabled)
            RecordPending();
    }
    private void Push(List<DocumentSnapshot> stack, DocumentSnapshot snapshot)
    {
        stack.Insert(0, snapshot);
        if (stack.Count > MaxHistory)
            stack.RemoveAt(stack.Count - 1);
    }

    private void ApplySnapshot(DocumentSnapshot snapshot)
    {
        _isApplying = true;
        _recordTimer.Stop();
        try
        {
            // Keeps the media and SVG caches while the stacks are swapped.
            _stackService.Clear(clearMediaCache: false);

            // Height and CombinedWidth are set while the list is empty, so their setters don't
            // overwrite the sizes stored in the restored stacks. IsVertical and the border
            // settings are set after the stacks are added, so their setters push them onto every
            // restored stack.
            _stackService.Height = snapshot.Height;
            _stackService.IsCombinedWidth = snapshot.IsCombinedWidth;
            _stackService.CombinedWidth = snapshot.CombinedWidth;

            foreach (var stack in snapshot.Stacks)
                _stackService.ListStackElements.Add(stack);

            _stackService.IsVertical = snapshot.IsVertical;
            _stackService.IsShowBorder = snapshot.IsShowBorder;
            _stackService.BorderRadius = snapshot.BorderRadius;
            _stackService.BorderThick = snapshot.BorderThick;

            // Stacks that are dirty or have no image get a render.
            _stackService.ForceRerenderAll();
        }
        finally
        {
            // Reset in finally, so a failure while loading doesn't leave recording switched off.
            _isApplying = false;
        }
    }

    private DocumentSnapshot CaptureSnapshot()
    {
        // Each stack is copied through the cloner with the service's removal callbacks, so a
        // restored copy can still remove itself through the service.
        var stacks = _stackService.ListStackElements
            .Select(s => _cloner.CloneStack(s,
                _stackService.RemoveElement,
                _stackService.RemoveList))
            .ToList();

        return new DocumentSnapshot
        {
            Stacks = stacks,
            Height = _stackService.Height,
            IsCombinedWidth = _stackService.IsCombinedWidth,
            CombinedWidth = _stackService.CombinedWidth,
            IsVertical = _stackService.IsVertical,
            IsShowBorder = _stackService.IsShowBorder,
            BorderRadius = _stackService.BorderRadius,
            BorderThick = _stackService.BorderThick
        };
    }

    private static bool StructuralEquals(DocumentSnapshot a, DocumentSnapshot b)
    {
        if (a == null || b == null) return a == b;

        if (a.Stacks.Count != b.Stacks.Count) return false;
        // Equals on doubles treats two NaN values as equal, unlike ==.
        if (!Equals(a.Height, b.Height) || a.IsCombinedWidth != b.IsCombinedWidth ||
            !Equals(a.CombinedWidth, b.CombinedWidth) || a.IsVertical != b.IsVertical ||
            a.IsShowBorder != b.IsShowBorder || a.BorderRadius != b.BorderRadius ||
            a.BorderThick != b.BorderThick)
            return false;

        for (int i = 0; i < a.Stacks.Count; i++)
        {
            // Stacks are compared by StateHash position by position, so the same stacks in another
            // order count as a change.
            if (a.Stacks[i].StateHash != b.Stacks[i].StateHash) return false;
        }

        return true;
    }
}
