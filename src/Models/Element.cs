/*
 * A row of sections that keeps its section count, width shares and a combined change hash in step.
 * The constructor hooks the collection, so each section added later has its PropertyChanged wired
 * to raise StateHash on the row. The SectionsCount setter grows or trims the list. The move,
 * accept and remove methods change the list directly and then copy the count back without
 * re-running that setter. Widths come from the last positive available width. When the row loses
 * all its sections it raises RequestRemoveSelf so its owner can drop it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ReactiveUI;

namespace MultiTables.Models;

public class Element : ReactiveObject
{
    public event Action<Element>? RequestRemoveSelf;

    /// <summary>
    /// Folds HeightRatio and then each section's hash in list order, so reordering sections changes
    /// the value as well as editing them.
    /// </summary>
    public int StateHash =>
        Sections.Aggregate(HashCode.Combine(HeightRatio), (acc, s) => HashCode.Combine(acc, s.StateHash));

    public ObservableCollection<Section> Sections
    {
        get => _sections;
        set => this.RaiseAndSetIfChanged(ref _sections, value);
    }

    private ObservableCollection<Section> _sections = new();

    public double VisualHeight
    {
        get => _visualHeight;
        set => this.RaiseAndSetIfChanged(ref _visualHeight, value);
    }

    private double _visualHeight;

    public double HeightRatio
    {
        get => _heightRatio;
        set
        {
            // Values below 0.05 are stored as 0.05, so 0 becomes 0.05. StateHash is computed, so
            // it is raised by hand.
            this.RaiseAndSetIfChanged(ref _heightRatio, Math.Max(value, 0.05));
            this.RaisePropertyChanged(nameof(StateHash));
        }
    }

    private double _heightRatio = 1;

    public double AvailableWidth => _availableWidth;
    private double _availableWidth;

    /// <summary>
    /// A non-positive argument keeps the stored width. Each section gets its share minus 1, but at
    /// least 1. For example, width 300 with ratios 1 and 2 gives 99 and 199.
    /// </summary>
    public void RecalculateSectionWidths(double availableWidth)
    {
        if (availableWidth > 0.0)
            _availableWidth = availableWidth;
        if (_availableWidth <= 0.0 || Sections.Count == 0)
            return;
        double sum = Sections.Sum(s => s.WidthRatio);
        foreach (Section section in Sections)
            section.VisualWidth = Math.Max(_availableWidth * section.WidthRatio / sum - 1.0, 1.0);
    }

    public int? SectionsCount
    {
        get => _sectionsCount;
        set
        {
            // Assigning the same count, or null over null, skips UpdateSections.
            if (_sectionsCount == value)
                return;
            this.RaiseAndSetIfChanged(ref _sectionsCount, value);
            this.UpdateSections(_sectionsCount);
        }
    }

    private int? _sectionsCount = 1;

    public Element()
    {
        _sections.CollectionChanged += OnSectionsCollectionChanged;
    }

    private void OnSectionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        e.NewItems?.OfType<Section>()
            .ToList().ForEach(s => s.PropertyChanged += OnSectionPropertyChanged);
        e.OldItems?.OfType<Section>()
            .ToList().ForEach(s => s.PropertyChanged -= OnSectionPropertyChanged);
        
        this.RaisePropertyChanged(nameof(StateHash));
    }

    private void OnSectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These names are skipped so that changes to them do not raise StateHash.
        if (e.PropertyName is "RenderedText" or "CanUseBarcode" or "CanUseDataMatrix" or "VisualFontFamily" or "IsActive")
            return;
        this.RaisePropertyChanged(nameof(StateHash));
    }

    private void UpdateSections(int? targetCount)
    {
        // Appends until the count reaches the target. Each new section's text is its 1-based
        // position, and its ratio is the average of the existing ratios, so ratios 1 and 3 give 2.
        // A null target adds nothing.
        while (Sections.Count < targetCount)
            Sections.Add(new Section()
            {
                Text = (Sections.Count + 1).ToString(),
                WidthRatio = Sections.Count > 0 ? Sections.Average(s => s.WidthRatio) : 1.0
            });
        // Trims from the end, telling each section it is removed before dropping it.
        while (Sections.Count > targetCount)
        {
            Sections[Sections.Count - 1].NotifyRemoved();
            Sections.RemoveAt(Sections.Count - 1);
        }
        // A zero or null target clears the list and asks the owner to remove this row, and widths
        // are not recalculated.
        if (Sections.Count <= 0 || !targetCount.HasValue)
        {
            foreach (var t in Sections) t.NotifyRemoved();
            Sections.Clear();
            RequestRemoveSelf?.Invoke(this);
            return;
        }
        this.RecalculateSectionWidths(this._availableWidth);
    }

    public event Action? Removed;

    /// <summary>
    /// Notifies every section before raising Removed on the row.
    /// </summary>
    public void NotifyRemoved()
    {
        foreach (Section section in Sections) section.NotifyRemoved();
        Removed?.Invoke();
    }
    
    public void MoveSectionInternal(Section section, int targetIndex)
    {
        int currentIndex = Sections.IndexOf(section);
        if (currentIndex < 0 || currentIndex == targetIndex) return;
        // The target is clamped to a valid index, but the early return above compares the unclamped
        // target.
        Sections.Move(currentIndex, Math.Clamp(targetIndex, 0, Sections.Count - 1));
        SyncCountField();
    }

    /// <summary>
    /// The index is clamped to 0..Count, so -1 inserts first and a too-large index appends. The section
    /// keeps its own WidthRatio.
    /// </summary>
    public void AcceptSectionFrom(Section section, int insertIndex)
    {
        insertIndex = Math.Clamp(insertIndex, 0, Sections.Count);
        Sections.Insert(insertIndex, section);
        SyncCountField();
        RecalculateSectionWidths(_availableWidth);
    }

    public void RemoveSectionExternal(Section section)
    {
        section.NotifyRemoved();
        Sections.Remove(section);
        SyncCountField();
        RecalculateSectionWidths(_availableWidth);
        if (Sections.Count == 0)
            RequestRemoveSelf?.Invoke(this);
    }

    /// <summary>
    /// Writes the backing field directly, so the SectionsCount setter's UpdateSections does not run
    /// again, then raises the notification.
    /// </summary>
    private void SyncCountField()
    {
        _sectionsCount = Sections.Count;
        this.RaisePropertyChanged(nameof(SectionsCount));
    }
}
