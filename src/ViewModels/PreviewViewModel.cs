/*
 * Computes summary figures for the stack of elements shown in the preview: how many there are,
 * their total width, and the count and width of those marked for printing. The figures are worked
 * out from the current collection each time they are read. RecalculateStats raises change
 * notifications for all four figures when the collection is replaced or when an element's
 * IsPrinting or Width changes, so bound views read them again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MultiTables.Models;
using ReactiveUI;

namespace MultiTables.ViewModels;

public class PreviewViewModel : ViewModelBase
{
    private bool _isVertical;

    public bool IsVertical
    {
        get => _isVertical;
        set => this.RaiseAndSetIfChanged(ref _isVertical, value);
    }
    public ObservableCollection<StackElements> ListStackElements
    {
        get => _listStackElements;
        // Handlers come off the old elements before the swap and go onto the current ones after
        // it, so elements of a replaced collection stop triggering recalculation. When the same
        // collection is assigned again, its handlers are removed and re-added, which still leaves
        // exactly one per element.
        set
        {
            // 1. Отписываемся от старой коллекции
            foreach (var el in _listStackElements)
                el.PropertyChanged -= OnElementPropertyChanged;
            
            // 2. Проверяем, что мы действительно меняем коллекцию
            if (_listStackElements != value)
            {
                this.RaiseAndSetIfChanged(ref _listStackElements, value);
            }
            
            // 3. Подписываемся на новые элементы и обновляем статистику
            foreach (var el in _listStackElements)
                el.PropertyChanged += OnElementPropertyChanged;
            
            RecalculateStats();
        }
    }
    private ObservableCollection<StackElements> _listStackElements = new ObservableCollection<StackElements>();

    public PreviewViewModel()
    {
        foreach (var el in _listStackElements)
        {
            el.PropertyChanged += OnElementPropertyChanged;
        }
    }
    private void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Пересчитываем статистику ТОЛЬКО если изменилось одно из этих свойств
        if (e.PropertyName == nameof(StackElements.IsPrinting) || 
            e.PropertyName == nameof(StackElements.Width))
        {
            RecalculateStats();
        }
    }

    public int StackCount => _listStackElements.Count;
    /// <summary>
    /// The sum of widths, rounded to two decimal places; with no elements it is 0.
    /// </summary>
    public double TotalLength => System.Math.Round(_listStackElements.Sum(se => se.Width), 2);
    public int PrintCount => _listStackElements.Count(se => se.IsPrinting);
    public double PrintTotalLength => System.Math.Round(_listStackElements.Where(se => se.IsPrinting).Sum(se => se.Width), 2);

    private void RecalculateStats()
    {
        // Эти строки ГАРАНТИРУЮТ стрельбу событий для привязок в XAML
        this.RaisePropertyChanged(nameof(StackCount));
        this.RaisePropertyChanged(nameof(TotalLength));
        this.RaisePropertyChanged(nameof(PrintCount));
        this.RaisePropertyChanged(nameof(PrintTotalLength));
    }
}
