/*
 * Keeps the document's ordered list of stacks, pushes shared layout settings (height, width,
 * border, orientation) down to every stack, and renders each stack to an image in the background.
 * A collection handler subscribes to stacks as they arrive and unsubscribes them as they leave.
 * Each edit to a stack raises StateChanged and, when the stack reports itself dirty, schedules a
 * debounced render. Renders run on the thread pool, but a result is applied on the UI thread only
 * if the stack's state hash hasn't moved since that render started. BeginBatch and EndBatch
 * bracket bulk changes so that StateChanged and the renders for new items fire once at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using MultiTables.Converters;
using MultiTables.i18n;
using MultiTables.Models;
using ReactiveUI;

namespace MultiTables.Services;

public class StackElementsService : ReactiveObject, IStackElementsService
{
    private readonly ObjectCloner _cloner;
    private readonly IImageGeneratorService _imageGenerator;
    /// <summary>
    /// Keeps the exact delegate attached to each stack's ContentChanged so that the same instance
    /// can be detached later; a fresh lambda would not match it.
    /// </summary>
    private readonly Dictionary<StackElements, Action> _contentHandlers = new();
    /// <summary>
    /// Holds one cancellation source per stack for its pending render; replacing or removing a
    /// stack's entry cancels the render it belonged to.
    /// </summary>
    private readonly Dictionary<StackElements, CancellationTokenSource> _renderDebounces = new();
    /// <summary>
    /// Nesting depth of BeginBatch calls; batches nest, so only the outermost EndBatch ends the
    /// batch.
    /// </summary>
    private int _batchCounter;
    private bool IsBatch => _batchCounter > 0;
    private ObservableCollection<StackElements> _listStackElements = new();
    public ObservableCollection<StackElements> ListStackElements
    {
        get => _listStackElements;
        set
        {
            // The stacks of the old collection are detached and those of the new one attached
            // and rendered, as OnCollectionChanged does for stacks that leave and enter.
            _listStackElements.CollectionChanged -= OnCollectionChanged;
            foreach (var stack in _listStackElements) UnsubscribeFromElement(stack);
            this.RaiseAndSetIfChanged(ref _listStackElements, value);
            _listStackElements.CollectionChanged += OnCollectionChanged;
            foreach (var stack in _listStackElements) { SubscribeToElement(stack); ScheduleRender(stack); }
            // OnCollectionChanged renumbers the stacks on every change to the assigned collection;
            // this renumbers them once right away.
            UpdateIndexes();
        }
    }
    /// <summary>
    /// Numbers stacks from 1 in list order. After the third of three stacks is moved to the front,
    /// it becomes 1 and the others become 2 and 3.
    /// </summary>
    private void UpdateIndexes()
    {
        for (var i = 0; i < ListStackElements.Count; i++)
        {
            ListStackElements[i].Index = i + 1;
        }
    }
    private double _height = 20;
    public double Height
    {
        get => _height;
        set
        {
            this.RaiseAndSetIfChanged(ref _height, value);
            // Writes the new height into every existing stack; AddNewElement copies the current
            // value into new stacks.
            foreach (var element in _listStackElements)
            {
                element.Height = value;
            }
        }
    }

    private bool _isCombinedWidth;
    public bool IsCombinedWidth
    {
        get => _isCombinedWidth;
        set => this.RaiseAndSetIfChanged(ref _isCombinedWidth, value);
    }

    private double _combinedWidth = 50;
    public double CombinedWidth
    {
        get => _combinedWidth;
        set
        {
            this.RaiseAndSetIfChanged(ref _combinedWidth, value);
            foreach (var element in _listStackElements)
            {
                element.Width = value;
            }
        }
    }

    private bool _isShowBorder = true;
    public bool IsShowBorder
    {
        get => _isShowBorder;
        set
        {
            this.RaiseAndSetIfChanged(ref _isShowBorder, value);
            foreach (var element in _listStackElements)
            {
                element.IsShowBorder = value;
            }
        }
    }

    private int _borderRadius;
    public int BorderRadius
    {
        get => _borderRadius;
        set
        {
            this.RaiseAndSetIfChanged(ref _borderRadius, value);
            foreach (var element in _listStackElements)
            {
                element.BorderRadius = value;
            }
        }
    }
    
    private int _borderThick = 5;
    public int BorderThick
    {
        get => _borderThick;
        set
        {
            this.RaiseAndSetIfChanged(ref _borderThick, value);
            foreach (var element in _listStackElements)
            {
                element.BorderThick = value;
            }
        }
    }
    
    private bool _isVertical;
    public bool IsVertical
    {
        get => _isVertical;
        set
        {
            this.RaiseAndSetIfChanged(ref _isVertical, value);
            foreach (var element in _listStackElements)
            {
                element.IsVertical = value;
                // Assigning each stack's own Width and Height back to it re-runs those setters
                // after the orientation has changed.
                element.Width = element.Width;
                element.Height = element.Height;
            }
            // Raised after every stack has been switched, so listeners see the whole list in the
            // new orientation.
            IsVerticalChanged?.Invoke(value);
        }
    }

    private bool _isCustomSelect;
    public bool IsCustomSelect
    {
        get => _isCustomSelect;
        set
        {
            this.RaiseAndSetIfChanged(ref _isCustomSelect, value);
            foreach (var element in _listStackElements)
            {
                element.IsPrinting = true;
            }
        }
    }
    
    public event Action? StateChanged;
    public event Action<bool>? IsVerticalChanged;

    public StackElementsService(IImageGeneratorService imageGenerator, ObjectCloner cloner)
    {
        _imageGenerator = imageGenerator;
        _cloner = cloner;
        _listStackElements.CollectionChanged += OnCollectionChanged;
    }
    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Items leaving the list lose their handlers and any pending render. Items entering it
        // gain handlers and, outside a batch, a render of their own.
        if (e.OldItems != null)
        {
            foreach (StackElements item in e.OldItems)
            {
                UnsubscribeFromElement(item);
            }
        }
        if (e.NewItems != null)
        {
            foreach (StackElements item in e.NewItems)
            {
                SubscribeToElement(item);
                if (!IsBatch)
                {
                    ScheduleRender(item);
                }
            }
        }
        UpdateIndexes();
        // Inside a batch the change is swallowed here; EndBatch raises a single StateChanged
        // instead.
        if (!IsBatch)
            StateChanged?.Invoke();
    }
    private void SubscribeToElement(StackElements element)
    {
        element.PropertyChanged += OnElementPropertyChanged;

        // Any content change of the stack counts as an edit, even inside a batch, because this
        // handler does not check IsBatch.
        Action contentHandler = () =>
        {
            StateChanged?.Invoke();
        };
        _contentHandlers[element] = contentHandler;
        element.ContentChanged += contentHandler;
    }
    private void UnsubscribeFromElement(StackElements element)
    {
        element.PropertyChanged -= OnElementPropertyChanged;
        if (_contentHandlers.TryGetValue(element, out var handler))
        {
            element.ContentChanged -= handler;
            _contentHandlers.Remove(element);
        }

        // Cancelling discards a pending or running render at its next cancellation check, so a
        // removed stack's image is never applied.
        if (_renderDebounces.TryGetValue(element, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
            _renderDebounces.Remove(element);
        }
    }
    private void OnElementPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These properties are outputs of rendering, numbering or layout. Ignoring them keeps
        // ApplyRenderedImage and UpdateIndexes from counting as edits or starting another render.
        switch (e.PropertyName)
        {
            case nameof(StackElements.CachedImage):
            case nameof(StackElements.Index):
            case nameof(StackElements.VisualWidth):
            case nameof(StackElements.VisualHeight):
            case nameof(StackElements.ImageWidth):
            case nameof(StackElements.ImageHeight):
                return;
        }
        // IsPrinting changes may still trigger a render below, but they are not reported as
        // document changes, so they stay out of undo history.
        if (e.PropertyName != nameof(StackElements.IsPrinting) && !IsBatch)
        {
            StateChanged?.Invoke();
        }
        // Only a stack that reports IsDirty is re-rendered; this check runs even inside a batch.
        if (sender is StackElements { IsDirty: true } se)
        {
            ScheduleRender(se);
        }
    }
    /// <summary>
    /// Debounces rendering per stack. Each call cancels the previous wait for that stack, so a
    /// burst of edits spaced under 80 ms apart leads to one render after the last of them.
    /// </summary>
    private void ScheduleRender(StackElements element, int delayMs = 80)
    {
        if (_renderDebounces.TryGetValue(element, out var oldCts))
        {
            oldCts.Cancel();
            oldCts.Dispose();
        }
        var cts = new CancellationTokenSource();
        _renderDebounces[element] = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            // If the token is cancelled during the wait, Task.Delay throws and the task ends here
            // without rendering.
            await Task.Delay(delayMs, token);
            if (token.IsCancellationRequested) return;

            await RenderElementAsync(element, token);
        }, token);
    }
    private async Task RenderElementAsync(StackElements element, CancellationToken token)
    {
        // The hash taken before rendering records which state the image shows.
        var hashSnapshot = element.StateHash;
        var image = await Task.Run(() =>
        {
            if (token.IsCancellationRequested) return null;
            // Passes a one-element list, so each stack is rendered on its own.
            return _imageGenerator.GenerateImage([element], ImageGeneratorService.RenderScale);
        }, token);

        // A render that was cancelled while running is disposed on the UI thread rather than
        // applied.
        if (token.IsCancellationRequested)
        {
            await Dispatcher.UIThread.InvokeAsync(() => image?.Dispose());
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // If the stack changed while rendering, the image is stale, so it is disposed and a
            // new render is scheduled. Otherwise the image is stored together with the hash it was
            // made from.
            if (element.StateHash == hashSnapshot)
            {
                element.ApplyRenderedImage(image, hashSnapshot);
            }
            else
            {
                image?.Dispose();
                ScheduleRender(element);
            }
        });
    }
    /// <summary>
    /// Each BeginBatch should be matched by one EndBatch; extra EndBatch calls stop at zero.
    /// </summary>
    public void BeginBatch() => _batchCounter++;

    public void EndBatch()
    {
        if (_batchCounter > 0) _batchCounter--;

        // Runs only when the outermost batch ends. Stacks that are dirty or were never rendered
        // get scheduled, and then one StateChanged is raised.
        if (!IsBatch)
        {
            ForceRerenderAll();
            StateChanged?.Invoke();
        }
    }

    public void ForceRerenderAll()
    {
        foreach (var stack in _listStackElements)
        {
            // Stacks with a current image and no pending edits are skipped.
            if (stack.IsDirty || stack.CachedImage == null)
                ScheduleRender(stack);
        }
    }
    /// <summary>
    /// Builds a stack holding one element whose single section reads "1", copying the current
    /// shared height, width, orientation, border, radius and thickness. Adding it to the list subscribes it,
    /// schedules its render and raises StateChanged through OnCollectionChanged.
    /// </summary>
    public void AddNewElement()
    {
        var element = new Element();
        element.Sections.Add(new Section(){Text = "1"});
        // These callbacks let the element and the stack ask this service to remove them.
        element.RequestRemoveSelf += RemoveElement;
        var stack = new StackElements()
        {
            IsVertical = this.IsVertical,
            Height = this.Height,
            Width = this.CombinedWidth,
            IsShowBorder = this.IsShowBorder,
            BorderRadius = this.BorderRadius,
            BorderThick = this.BorderThick
        };
        stack.ElementsList.Add(element);
        stack.CollectionChanged += RemoveList;
        ListStackElements.Add(stack);
    }
    public void CloneStackElement(StackElements template)
    {
        CloneStackElement(template, false);
    }
    public void CloneStackElement(StackElements template, bool insertToEnd)
    {
        var cloneStack = _cloner.CloneStack(template,
            RemoveElement,
            RemoveList);
        if (insertToEnd)
        {
            ListStackElements.Add(cloneStack);
            return;
        }
        // The copy goes right after its template, so a template at index 2 puts the clone at 3; if
        // the template is no longer in the list, the clone is appended.
        var oldIndex = ListStackElements.IndexOf(template);
        if (oldIndex != -1)
            ListStackElements.Insert(oldIndex + 1, cloneStack);
        else
            ListStackElements.Add(cloneStack);
    }

    public void MoveStackElement(int oldIndex, int newIndex)
    {
        // Out-of-range or equal indexes are ignored; with five stacks, moving 0 to 5 does nothing.
        // A successful move renumbers the stacks through UpdateIndexes.
        if (oldIndex < 0 || oldIndex >= ListStackElements.Count) return;
        if (newIndex < 0 || newIndex >= ListStackElements.Count) return;
        if (oldIndex == newIndex) return;
        ListStackElements.Move(oldIndex, newIndex);
    }
    public void RemoveElement(Element element)
    {
        // Iterates over a copy because removing an emptied stack changes the list during the loop.
        foreach (var stack in _listStackElements.ToList())
        {
            if (stack.ElementsList.Contains(element))
            {
                // The stack is detached while its element is removed, which also cancels its
                // pending render, so events raised by the removal don't reach this service. A
                // stack that still has elements is then reattached and rendered again.
                UnsubscribeFromElement(stack);
                stack.ElementsList.Remove(element);
                // A stack whose last element was removed is dropped from the list.
                if (stack.ElementsList.Count <= 0)
                {
                    _listStackElements.Remove(stack);
                }
                else
                {
                    SubscribeToElement(stack);
                    ScheduleRender(stack);
                }
            }
        }
        // Raised even if no stack held the element.
        StateChanged?.Invoke();
    }

    public void RemoveList(StackElements list)
    {
        // Removing a stack that isn't in the list changes nothing, but StateChanged is still
        // raised.
        if (_listStackElements.Contains(list))
        {
            _listStackElements.Remove(list);
        }
        StateChanged?.Invoke();
    }
    public void Clear(bool clearMediaCache = true)
    {
        // Stacks are detached here because Clear raises a Reset notification without OldItems, so
        // OnCollectionChanged cannot detach them itself.
        foreach (var stack in _listStackElements)
        {
            UnsubscribeFromElement(stack);
            foreach (var elem in stack.ElementsList)
            {
                elem.NotifyRemoved();
            }
        }
        ListStackElements.Clear();
        
        // UndoRedoService passes false when it restores a snapshot, which keeps the media and SVG
        // caches.
        if (clearMediaCache)
        {
            MediaCacheService.Instance.Clear();
            ImageGeneratorService.ClearSvgCache();
        }
        StateChanged?.Invoke();
    }

    private int _lastStateHash;
    /// <summary>
    /// Folds each stack's StateHash in list order, so reordering stacks changes the result; an
    /// empty list gives 0. HashCode.Combine is seeded per process, so the value is only comparable
    /// within one run.
    /// </summary>
    public int GetCurrentStateHash()
    {
        int result = 0;
        foreach (var stack in ListStackElements)
        {
            result = HashCode.Combine(result, stack.StateHash);
        }

        if (result != _lastStateHash)
        {
            _lastStateHash = result;
        }
        return result;
    }
}
