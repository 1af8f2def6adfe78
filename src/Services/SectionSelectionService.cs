/*
 * Keeps the ordered list of selected sections, a Primary section, and an Anchor from which range
 * selections extend. Each selected section is marked IsActive, and Changed is raised after each
 * change the service makes. Range selection and select-all follow document order: stacks, then
 * their elements, then their sections. Each selected section is subscribed to its Removed event,
 * and removals schedule one deferred prune on the UI thread that drops sections no longer in the
 * document.
 */
using Avalonia.Threading;
using MultiTables.Models;

namespace MultiTables.Services;

public class SectionSelectionService
{
    private readonly IStackElementsService _stackService;

    private readonly List<Section> _selected = new();
    private bool _prunePending;

    public IReadOnlyList<Section> Selected => _selected;

    public int Count => _selected.Count;

    public Section? Primary { get; private set; }

    public Section? Anchor { get; private set; }

    public SectionSelectionService(IStackElementsService stackService)
    {
        _stackService = stackService;
    }

    public event Action? Changed;

    public bool IsSelected(Section section) => _selected.Contains(section);

    public void SelectSingle(Section section)
    {
        ClearInternal();
        Add(section);
        Primary = section;
        Anchor = section;
        Changed?.Invoke();
    }

    /// <summary>
    /// Deselecting the primary hands the primary role to the most recently added remaining section,
    /// or to none, and the anchor follows the primary.
    /// </summary>
    public void Toggle(Section section)
    {
        if (_selected.Contains(section))
        {
            Remove(section);
            if (ReferenceEquals(Primary, section))
                Primary = _selected.Count > 0 ? _selected[^1] : null;
            Anchor = Primary;
        }
        else
        {
            Add(section);
            Primary = section;
            Anchor = section;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The anchor stays put, so repeated range clicks pivot on it. With the anchor at index 5 and
    /// the target at 2, indices 2 to 5 are selected and the target becomes primary. A missing
    /// anchor, or a section outside the document, falls back to a single selection.
    /// </summary>
    public void SelectRange(Section section)
    {
        var flat = FlattenDocument();
        var anchorIdx = Anchor is null ? -1 : flat.IndexOf(Anchor);
        var targetIdx = flat.IndexOf(section);

        if (anchorIdx < 0 || targetIdx < 0)
        {
            SelectSingle(section);
            return;
        }

        ClearInternal();
        var start = Math.Min(anchorIdx, targetIdx);
        var end = Math.Max(anchorIdx, targetIdx);
        for (var i = start; i <= end; i++)
            Add(flat[i]);

        Primary = section;
        Changed?.Invoke();
    }

    public void SelectAll()
    {
        var flat = FlattenDocument();
        // An empty document leaves the selection as it is and raises no event.
        if (flat.Count == 0) return;

        ClearInternal();
        foreach (var s in flat)
            Add(s);

        Primary = flat[^1];
        Anchor = flat[0];
        Changed?.Invoke();
    }

    public void SetPrimary(Section section)
    {
        if (!_selected.Contains(section))
        {
            SelectSingle(section);
            return;
        }

        Primary = section;
        Changed?.Invoke();
    }

    public void Clear()
    {
        if (_selected.Count == 0 && Primary is null && Anchor is null) return;
        ClearInternal();
        Primary = null;
        Anchor = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Callers clear the list or check Contains first, so each selected section holds one Removed
    /// subscription, which Remove and ClearInternal undo.
    /// </summary>
    private void Add(Section section)
    {
        section.Removed += OnSectionRemoved;
        _selected.Add(section);
        section.IsActive = true;
    }

    private void Remove(Section section)
    {
        section.Removed -= OnSectionRemoved;
        _selected.Remove(section);
        section.IsActive = false;
    }

    private void ClearInternal()
    {
        foreach (var section in _selected)
        {
            section.Removed -= OnSectionRemoved;
            section.IsActive = false;
        }

        _selected.Clear();
    }

    private void OnSectionRemoved()
    {
        // The pending flag collapses several removals in a row into one posted prune, which later
        // checks the document as it is at that time.
        if (_prunePending || _selected.Count == 0) return;
        _prunePending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _prunePending = false;
            PruneDead();
        }, DispatcherPriority.Background);
    }

    private void PruneDead()
    {
        if (_selected.Count == 0 && Primary is null && Anchor is null) return;

        var alive = new HashSet<Section>(FlattenDocument());
        var changed = false;

        // Walking backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (var i = _selected.Count - 1; i >= 0; i--)
        {
            var s = _selected[i];
            if (alive.Contains(s)) continue;
            s.Removed -= OnSectionRemoved;
            s.IsActive = false;
            _selected.RemoveAt(i);
            changed = true;
        }

        if (Primary is not null && !alive.Contains(Primary))
        {
            Primary = _selected.Count > 0 ? _selected[^1] : null;
            changed = true;
        }

        if (Anchor is not null && !alive.Contains(Anchor))
        {
            Anchor = Primary;
            changed = true;
        }

        // Changed fires only if a section, the primary or the anchor was dropped.
        if (changed) Changed?.Invoke();
    }

    private List<Section> FlattenDocument()
    {
        var result = new List<Section>();
        foreach (var stack in _stackService.ListStackElements)
            foreach (var elem in stack.ElementsList)
                foreach (var sec in elem.Sections)
                    result.Add(sec);
        return result;
    }
}
