/*
 * Handles the main window's pointer and drag-and-drop input over the stack list: Ctrl+wheel zoom
 * of the view model's ViewScale, divider drags that resize two adjacent sections or two adjacent
 * elements, moving a section within or between elements, and reordering whole stacks with edge
 * auto-scrolling. Each resize stores its press-time values in a state record. Every move updates
 * the two neighbouring ratios from that record, and release clears it, while pointer capture keeps
 * the moves on the divider. Section drags and stack drags both use DragDrop and are told apart by
 * their data keys and by the _isDraggingStack flag, which the drag-over and drop handlers read
 * while DoDragDrop is awaited. Stack drop feedback is a set of style classes added to each item's
 * StackRootBorder; the _prev* fields remember them so they can be removed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using Avalonia.VisualTree;
using System.Linq;
using MultiTables.ViewModels;
using Avalonia.Threading;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The section being dragged and the element it came from. They are set when a handle is
    /// pressed, and OnSectionDrop reads them to choose between an internal move and a cross-element
    /// transfer.
    /// </summary>
    private Section? _dragSection;
    private Element? _dragSourceElement;

    /// <summary>
    /// Non-null only between a divider press and its release; the Moved handlers do nothing while
    /// their state is null.
    /// </summary>
    private SectionResizeState? _sectionResize;
    private ElementResizeState? _elementResize;

    /// <summary>
    /// Index of the dragged stack in vm.ListStackElements at press time; null when no stack drag is
    /// running.
    /// </summary>
    private int? _dragStackIndex;
    /// <summary>
    /// Distance in pixels from either viewport edge within which a stack drag starts
    /// auto-scrolling.
    /// </summary>
    private const double ScrollThreshold = 60;
    /// <summary>
    /// Auto-scroll speeds are in pixels per second: scrolling starts at 160, gains 400 per second
    /// and is capped at 600.
    /// </summary>
    private const double ScrollBaseVelocity = 160;
    private const double ScrollAccelPerSec = 400;
    private const double ScrollMaxVelocity = 600;
    private const double SnapThreshold = 5;
    /// <summary>
    /// Drives AutoScrollTick, which treats each tick as ScrollDt seconds when advancing velocity
    /// and offset.
    /// </summary>
    private readonly DispatcherTimer _autoScrollTimer;
    /// <summary>
    /// -1 scrolls toward the start, +1 toward the end, and 0 makes the next tick stop the timer.
    /// </summary>
    private int _scrollDirection;
    private double _scrollVelocity;
    /// <summary>
    /// Insertion index last computed by CalcStackTargetIndex, in the range 0..count, where count
    /// means after the last stack.
    /// </summary>
    private int _dropTargetIndex;
    private const double ScrollDt = 0.01;
    /// <summary>
    /// Cached by GetScrollViewer once found.
    /// </summary>
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Borders currently carrying drop-target and drop-target-last, remembered so the classes can
    /// be removed on the next update.
    /// </summary>
    private Border? _prevDropBorder;
    private Border? _prevDropLastBorder;
    /// <summary>
    /// StackRootBorder of the stack being dragged, outlined with stack-dragover for the whole drag.
    /// </summary>
    private Border? _dragSourceBorder;
    /// <summary>
    /// True while OnStackElementPointerPressed awaits DoDragDrop; section drop handling bails out
    /// on it and stack handlers require it.
    /// </summary>
    private bool _isDraggingStack;

    // === Колёсико мыши — изменяет ViewScale ===

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Only a plain Ctrl press zooms, so Ctrl+Shift or no modifier leaves the wheel event
        // alone. Each notch moves the scale by 0.1 in the wheel direction, clamped to 0.4..5.0, so
        // one step up from 4.95 gives 5.0.
        if (e.KeyModifiers != KeyModifiers.Control) return;

        if (DataContext is MainWindowViewModel vm)
        {
            const double step = 0.1;
            double newScale = vm.ViewScale + (e.Delta.Y > 0 ? step : -step);
            vm.ViewScale = Math.Clamp(newScale, 0.4, 5.0);
        }

        // Marked handled even without a view model, so a Ctrl+wheel is not passed on to other
        // handlers.
        e.Handled = true;
    }

    // === Хелперы ===

    private double GetViewScale() =>
        (DataContext as MainWindowViewModel)?.ViewScale ?? 1.0;

    /// <summary>
    /// Shows the size in millimetres with at most two decimals, placed 12 px right of and 16 px
    /// below the cursor in the overlay layer's coordinates.
    /// </summary>
    private void ShowResizeTooltip(PointerEventArgs e, double mm)
    {
        ResizeTooltipText.Text = $"{mm:0.##} мм";

        // Позиция мыши в координатах overlay Canvas (=== координаты окна, т.к. Canvas на весь размер)
        var pos = e.GetPosition(ResizeTooltipLayer);
        Canvas.SetLeft(ResizeTooltip, pos.X + 12);
        Canvas.SetTop(ResizeTooltip, pos.Y + 16);
        ResizeTooltip.IsVisible = true;
    }

    private void HideResizeTooltip() => ResizeTooltip.IsVisible = false;

    /// <summary>
    /// Millimetre grid used when rounding a dragged size: 0.1 mm with Shift held, 0.01 mm
    /// otherwise.
    /// </summary>
    private static double GetMmSnapStep(KeyModifiers mods) => mods
        .HasFlag(KeyModifiers.Shift) ? 0.1 : 0.01;

    /// <summary>
    /// Собирает позиции (в экранных координатах) секционных границ соседних элементов стека.
    /// </summary>
    private static List<double> CollectNeighborSectionBoundaries(
        StackElements stack, Element currentElement)
    {
        // Only the elements directly before and after the current one are checked, so a divider
        // can only snap to boundaries of adjacent elements.
        var boundaries = new List<double>();

        var items = stack.ElementsList;
        int idx = items.IndexOf(currentElement);

        // Границы левого соседа
        if (idx > 0)
            CollectBoundariesFrom(items[idx - 1], boundaries);

        // Границы правого соседа
        if (idx < items.Count - 1)
            CollectBoundariesFrom(items[idx + 1], boundaries);

        return boundaries;
    }

    /// <summary>
    /// Добавляет в boundaries позиции секционных границ элемента source в экранных координатах.
    /// </summary>
    private static void CollectBoundariesFrom(Element source, List<double> boundaries)
    {
        // An element with one section or none has no inner boundaries.
        if (source.Sections.Count < 2) return;

        double currentX = 0;

        // Суммируем позиции только границ между секциями (не после последней)
        for (int i = 0; i < source.Sections.Count - 1; i++)
        {
            // currentX — экранная позиция начала (i+1)-й секции = конец i-й секции
            currentX += source.Sections[i].VisualWidth;
            boundaries.Add(currentX);
            // Skips one pixel per divider between sections, so visual widths 100, 50 and 80 give
            // boundaries at 100 and 151.
            currentX += 1.0;
        }
    }


    /// <summary>
    /// The divider Border's DataContext is the section on its left, and the section after it is the
    /// right one. A divider on the last section, or one outside an element or a stack, starts no
    /// resize.
    /// </summary>
    private void OnSectionResizePressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not Section leftSection) return;

        var parentElement = FindAncestorDataContext<Element>(border);
        if (parentElement == null) return;

        int idx = parentElement.Sections.IndexOf(leftSection);
        if (idx < 0 || idx >= parentElement.Sections.Count - 1) return;

        var rightSection = parentElement.Sections[idx + 1];
        var parentStack = FindAncestorDataContext<StackElements>(border);
        if (parentStack == null) return;

        // Ratios are relative weights, so their total at press time is kept to turn pixel moves
        // into ratio changes.
        double totalRatio = parentElement.Sections.Sum(s => s.WidthRatio);

        var posInWindow = e.GetPosition(this);

        // Fallback width for moves when the element reports no AvailableWidth: the stack width
        // less 36 px, but at least 10.
        double availableWidth = Math.Max(parentStack.VisualWidth - 36, 10);

        _sectionResize = new SectionResizeState(
            leftSection, rightSection, parentElement, parentStack,
            posInWindow.X,
            leftSection.WidthRatio, rightSection.WidthRatio,
            totalRatio, availableWidth);

        // Capturing keeps Moved and Released events on this divider even when the pointer leaves
        // it.
        e.Pointer.Capture(border);
        e.Handled = true;
    }

    private void OnSectionResizeMoved(object sender, PointerEventArgs e)
    {
        if (_sectionResize == null) return;

        var posInWindow = e.GetPosition(this);
        double viewScale = GetViewScale();

        // Travel is measured from the press point and divided by ViewScale to get unscaled pixels.
        // Each move therefore recomputes from the start ratios, so clamping and snapping from
        // earlier moves do not build up.
        double deltaX = (posInWindow.X - _sectionResize.StartX) / viewScale;
        double elementWidth = _sectionResize.ParentElement.AvailableWidth;
        if (elementWidth <= 0) elementWidth = _sectionResize.AvailableWidth;
        // Example: a total ratio of 3 over 300 px gives 0.01 per pixel, so a 20 px move at scale 2
        // is 10 px and shifts 0.1 of ratio from right to left.
        double screenToRatio = _sectionResize.TotalRatio / elementWidth;
        double deltaRatio = deltaX * screenToRatio;

        // Each side keeps at least 0.05. The two sides are clamped separately, so near the limit
        // the pair's sum can differ from its start sum.
        double newLeft = Math.Max(_sectionResize.StartLeftRatio + deltaRatio, 0.05);
        double newRight = Math.Max(_sectionResize.StartRightRatio - deltaRatio, 0.05);

        int leftIndex = _sectionResize.ParentElement.Sections.IndexOf(_sectionResize.Left);

        // Snap к секционным границам соседних элементов (только без Shift)
        if (leftIndex >= 0 && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Текущая позиция разделителя в координатах parentElement (экранный пиксель)
            double sumBefore = 0;
            // The divider's x is the sum of the earlier sections' visual widths, plus the new left
            // width less one pixel (at least 1), plus one pixel for each earlier divider.
            for (int i = 0; i < leftIndex; i++)
                sumBefore += _sectionResize.ParentElement.Sections[i].VisualWidth;

            double dividerWidth = Math.Max(elementWidth * newLeft / _sectionResize.TotalRatio - 1, 1);
            double currentDividerX = sumBefore + dividerWidth + leftIndex;

            var boundaries = CollectNeighborSectionBoundaries(_sectionResize.ParentStack,
                _sectionResize.ParentElement);

            // The nearest neighbour boundary within 5 px wins; if none is that close, bestBoundary
            // stays at currentDividerX and nothing snaps.
            double bestDist = double.MaxValue;
            double bestBoundary = currentDividerX;

            foreach (var b in boundaries)
            {
                double dist = Math.Abs(currentDividerX - b);
                if (dist < bestDist && dist <= SnapThreshold)
                {
                    bestDist = dist;
                    bestBoundary = b;
                }
            }

            // Если snap нужен — пересчитываем ratios из целевой позиции
            if (bestBoundary != currentDividerX)
            {
                // Inverts the position formula above to get the left ratio that puts the divider
                // on the boundary. The right side takes the rest of the pair's start sum, so the
                // other sections keep their share.
                newLeft = Math.Max((bestBoundary - sumBefore - leftIndex + 1) * _sectionResize.TotalRatio / elementWidth, 0.05);
                newRight = Math.Max(_sectionResize.StartLeftRatio + _sectionResize.StartRightRatio - newLeft, 0.05);
            }
        }

        _sectionResize.Left.WidthRatio = newLeft;
        _sectionResize.Right.WidthRatio = newRight;
        // Applies the dragged or neighbour-snapped ratios before they are rounded to the
        // millimetre grid below.
        _sectionResize.ParentElement.RecalculateSectionWidths(elementWidth);

        // Показать мм и применить snap в мм
        double snapMm = GetMmSnapStep(e.KeyModifiers);
        // Sections run across the stack, so their millimetre size is taken from the stack's Height
        // when it is vertical and from its Width otherwise.
        double stackSize = _sectionResize.ParentStack.IsVertical
            ? _sectionResize.ParentStack.Height
            : _sectionResize.ParentStack.Width;
        double totalSectionW = _sectionResize.ParentElement.Sections.Sum(s => s.WidthRatio);
        // The left section's share of the stack size, rounded to the snap step and never below it.
        // For example, a 200 mm stack with a left ratio of 1 out of 3 gives 66.67 mm at the 0.01
        // step.
        double currentMm = Math.Max(
            Math.Round(stackSize * _sectionResize.Left.WidthRatio / totalSectionW / snapMm) * snapMm,
            snapMm);
        double snappedRatio = currentMm / stackSize;
        double otherTotal = _sectionResize.TotalRatio
            - _sectionResize.StartLeftRatio
            - _sectionResize.StartRightRatio;
        // The rounded share is turned back into ratio units using the press-time total, and the
        // right section gets the rest of the pair. In the example above the left becomes 0.33335 ×
        // 3 = 1.00005.
        double snappedLeft = snappedRatio * _sectionResize.TotalRatio;
        double snappedRight = _sectionResize.StartLeftRatio + _sectionResize.StartRightRatio - snappedLeft;
        // When the right side would fall under 0.05, it is pinned there and the left is solved
        // from L / (others + 0.05 + L) = r, which gives L = r·(others + 0.05)/(1 − r). The 0.001
        // floor keeps the divisor positive as r approaches 1.
        if (snappedRight < 0.05)
        {
            snappedRight = 0.05;
            snappedLeft = snappedRatio * (otherTotal + 0.05) / Math.Max(1 - snappedRatio, 0.001);
        }

        _sectionResize.Left.WidthRatio = Math.Max(snappedLeft, 0.05);
        _sectionResize.Right.WidthRatio = snappedRight;
        _sectionResize.ParentElement.RecalculateSectionWidths(elementWidth);
        // The tooltip shows the rounded millimetres, not the raw drag distance.
        ShowResizeTooltip(e, currentMm);
    }

    private void OnSectionResizeReleased(object sender, PointerReleasedEventArgs e)
    {
        // Dropping the state makes further moves no-ops; capture is released and the tooltip
        // hidden.
        _sectionResize = null;
        e.Pointer.Capture(null);
        HideResizeTooltip();
    }


    /// <summary>
    /// The border's DataContext is the earlier of two elements, and the next element in
    /// ElementsList is resized against it. The last element has no following element, so its
    /// divider starts nothing.
    /// </summary>
    private void OnElementResizePressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not Element element) return;

        var stack = FindAncestorDataContext<StackElements>(border);
        if (stack == null) return;

        int idx = stack.ElementsList.IndexOf(element);
        if (idx < 0 || idx >= stack.ElementsList.Count - 1) return;

        var nextElement = stack.ElementsList[idx + 1];
        // Height ratios are weights; their press-time total converts pixel moves into ratio
        // changes.
        double totalRatio = stack.ElementsList.Sum(el => el.HeightRatio);

        _elementResize = new ElementResizeState(
            element, nextElement, stack,
            e.GetPosition(this).Y,
            element.HeightRatio, nextElement.HeightRatio,
            totalRatio);

        e.Pointer.Capture(border);
        e.Handled = true;
    }

    private void OnElementResizeMoved(object sender, PointerEventArgs e)
    {
        if (_elementResize == null) return;

        // As with sections, travel is measured from the press point and divided by ViewScale. The
        // stack's VisualHeight, at least 1, maps pixels to ratio.
        double deltaY = (e.GetPosition(this).Y - _elementResize.StartY) / GetViewScale();
        double screenToRatio = _elementResize.TotalRatio / Math.Max(_elementResize.ParentStack.VisualHeight, 1);
        double deltaRatio = deltaY * screenToRatio;

        // Each element keeps at least 0.05, and the two are clamped separately.
        _elementResize.Element.HeightRatio = Math.Max(_elementResize.StartElementRatio + deltaRatio, 0.05);
        _elementResize.NextElement.HeightRatio = Math.Max(_elementResize.StartNextRatio - deltaRatio, 0.05);
        _elementResize.ParentStack.RecalculationSizes();

        // Показать мм и применить snap в мм
        double elSnapMm = GetMmSnapStep(e.KeyModifiers);
        // Elements are measured along the axis opposite to sections: a vertical stack uses its
        // Width and a horizontal one its Height.
        double elStackSize = _elementResize.ParentStack.IsVertical
            ? _elementResize.ParentStack.Width
            : _elementResize.ParentStack.Height;
        double elTotalH = _elementResize.ParentStack.ElementsList.Sum(el => el.HeightRatio);
        // Uses the same millimetre rounding and ratio inversion as the section resize, including
        // pinning the next element at 0.05 and solving for this one. Elements get no neighbour
        // snapping.
        double elCurrentMm = Math.Max(
            Math.Round(elStackSize * _elementResize.Element.HeightRatio / elTotalH / elSnapMm) * elSnapMm,
            elSnapMm);
        double elSnappedRatio = elCurrentMm / elStackSize;
        double elOtherTotal = _elementResize.TotalRatio
            - _elementResize.StartElementRatio
            - _elementResize.StartNextRatio;
        double elSnappedH = elSnappedRatio * _elementResize.TotalRatio;
        double elSnappedN = _elementResize.StartElementRatio + _elementResize.StartNextRatio - elSnappedH;
        if (elSnappedN < 0.05)
        {
            elSnappedN = 0.05;
            elSnappedH = elSnappedRatio * (elOtherTotal + 0.05) / Math.Max(1 - elSnappedRatio, 0.001);
        }

        _elementResize.Element.HeightRatio = Math.Max(elSnappedH, 0.05);
        _elementResize.NextElement.HeightRatio = elSnappedN;
        _elementResize.ParentStack.RecalculationSizes();
        ShowResizeTooltip(e, elCurrentMm);
    }

    private void OnElementResizeReleased(object sender, PointerReleasedEventArgs e)
    {
        // Drops the state, releases capture and hides the tooltip.
        _elementResize = null;
        e.Pointer.Capture(null);
        HideResizeTooltip();
    }

    private async void OnDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The handle's DataContext is normally the section itself; otherwise
        // FindSectionAncestorDataContext supplies it. The owning element must also be found,
        // because the drop handler needs the source.
        if (sender is not Control control) return;

        // DataContext handle — сам Section (теперь handle = секция целиком)
        Section? section = control.DataContext as Section;

        // Если это был внутренний polotno whole-section handle — ищем родительский Section
        if (section == null)
            section = FindSectionAncestorDataContext(control);

        if (section == null) return;

        var element = FindAncestorDataContext<Element>(control);
        if (element == null) return;

        _dragSection = section;
        _dragSourceElement = element;
        // Marks the dragged section active while it is being dragged.
        section.IsActive = true;

        // OnSectionDragOver and OnSectionDrop check the "DragSection" key to tell a section drag
        // from other drags.
        var dragData = new DataObject();
        dragData.Set("DragSection", true);
        await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
        // A drag that is cancelled or ends off a section leaves the same state as a drop.
        section.IsActive = false;
        _dragSection = null;
        _dragSourceElement = null;
    }

    private void OnSectionDragOver(object? sender, DragEventArgs e)
    {
        // During a stack drag the Move effect is reported but Handled stays false, so the event
        // keeps routing to other handlers.
        if (_isDraggingStack)
        {
            e.DragEffects = DragDropEffects.Move;
            return;
        }
        if (!e.Data.Contains("DragSection"))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnSectionDrop(object? sender, DragEventArgs e)
    {
        // A running stack drag, foreign data or no remembered source each make the drop a no-op.
        if (_isDraggingStack) return;
        if (!e.Data.Contains("DragSection")) return;
        if (_dragSection == null || _dragSourceElement == null) return;

        if (sender is not Border b) return;

        // Снимаем IsActive с секции, на которую бросили
        if (b.DataContext is Section dropSection)
            dropSection.IsActive = false;

        // Цель для вставки — найти Element, к которому принадлежит drop-target
        var targetElement = FindAncestorDataContext<Element>(b);
        if (targetElement == null) return;

        // Индекс вставки: позиция, на которую указывает курсор
        int insertIndex = targetElement.Sections.IndexOf(
            b.DataContext as Section ?? targetElement.Sections.FirstOrDefault());

        if (insertIndex < 0) insertIndex = targetElement.Sections.Count;

        // Перемещение или кросс-элемент
        if (_dragSourceElement == targetElement)
        {
            _dragSourceElement.MoveSectionInternal(_dragSection, insertIndex);
        }
        else
        {
            _dragSourceElement.RemoveSectionExternal(_dragSection);
            targetElement.AcceptSectionFrom(_dragSection, insertIndex);
        }

        // Resetting the fields makes any later drop without a new press fail the guard above.
        _dragSection.IsActive = false;
        _dragSection = null;
        _dragSourceElement = null;

        e.Handled = true;
    }

    // ==================== Перетаскивание своих gr-элементов (StackElements) ====================

    private async void OnStackElementPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The handle's DataContext is the StackElements itself, and its index in
        // vm.ListStackElements becomes the source of the later Move.
        if (sender is not Control control) return;

        // stackroot handle — DataContext сам StackElements, не ищем ancestor
        var stackElement = control.DataContext as StackElements;
        if (stackElement == null) return;

        var vm = DataContext as MainWindowViewModel;
        if (vm == null) return;

        int index = vm.ListStackElements.IndexOf(stackElement);
        if (index < 0) return;

        // Подсветка границ drag-source — только significant outline у перетаскиваемого элемента
        if (FindElementItemForVisual(control) is { } sourceLbi
            && FindStackRootBorder(sourceLbi) is { } sourceBorder)
        {
            _dragSourceBorder = sourceBorder;
            sourceBorder.Classes.Add("stack-dragover");
        }

        // Both values are set before DoDragDrop is awaited, because the drag-over and drop
        // handlers run during that await and read them.
        _dragStackIndex = index;
        _isDraggingStack = true;

        try
        {
            var dragData = new DataObject();
            dragData.Set("DragStackElement", true);
            await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
        }
        finally
        {
            // Runs whether the drop completed, was cancelled or threw, so the outline, flags, drop
            // highlights and auto-scroll timer are always reset.
            if (_dragSourceBorder != null)
            {
                _dragSourceBorder.Classes.Remove("stack-dragover");
                _dragSourceBorder = null;
            }
            _isDraggingStack = false;
            _dragStackIndex = null;
            ClearStackDropVisual();
            StopAutoScroll();
        }
    }

    /// <summary>
    /// Removes the source outline and forgets the source border.
    /// </summary>
    private void ClearDragSourceOutline()
    {
        if (_dragSourceBorder != null)
        {
            _dragSourceBorder.Classes.Remove("stack-dragover");
            _dragSourceBorder = null;
        }
    }

    private void OnStackElementHandlePointerEntered(object? sender, PointerEventArgs e)
    {
        // Highlights the whole stack's border while the pointer is over its handle.
        if (FindStackRootBorder(sender as Control) is { } border)
            border.Classes.Add("stack-drag-hover");
    }

    private void OnStackElementHandlePointerExited(object? sender, PointerEventArgs e)
    {
        if (FindStackRootBorder(sender as Control) is { } border)
            border.Classes.Remove("stack-drag-hover");
    }

    private VirtualizingStackPanel? FindStackPanel()
    {
        // Depth-first search below the list box for the first VirtualizingStackPanel, the panel
        // that holds the realized item containers.
        foreach (var child in MainGridListBox.GetVisualChildren())
        {
            var vsp = WalkForVsp(child);
            if (vsp != null) return vsp;
        }
        return null;
    }

    private static VirtualizingStackPanel? WalkForVsp(Visual visual)
    {
        // Pre-order walk: a node is checked before its children, and the first match ends the
        // search.
        if (visual is VirtualizingStackPanel vsp) return vsp;
        foreach (var child in visual.GetVisualChildren())
        {
            var found = WalkForVsp(child);
            if (found != null) return found;
        }
        return null;
    }

    private int CalcStackTargetIndex(Control refElement, Point pos, MainWindowViewModel vm)
    {
        // Позиция курсора в координатах ref-элемента
        // — так смещения виртуальных панелей компенсируются автоматически.

        bool isVertical = vm.IsVertical;
        // Returns an insertion index in 0..count: index i means before stack i, and count means
        // after the last one.
        int count = vm.ListStackElements.Count;
        if (count == 0) return 0;

        double mousePos = isVertical ? pos.Y : pos.X;

        var vsp = FindStackPanel();
        if (vsp == null) return 0;

        // Only realized containers are considered. Their start and end are taken relative to
        // refElement along the list's axis and sorted by start before scanning.
        var realized = new List<(int Index, double Start, double End)>();
        foreach (var child in vsp.GetVisualChildren())
        {
            if (child is not ListBoxItem lbi) continue;
            int index = MainGridListBox.IndexFromContainer(lbi);
            if (index < 0) continue;

            var transform = lbi.TranslatePoint(new Point(0, 0), refElement);
            if (transform == null) continue;

            double elementStart = isVertical ? transform.Value.Y : transform.Value.X;
            double elementEnd = elementStart + (isVertical ? lbi.Bounds.Height : lbi.Bounds.Width);

            realized.Add((index, elementStart, elementEnd));
        }

        if (realized.Count == 0) return 0;

        realized.Sort((a, b) => a.Start.CompareTo(b.Start));

        // Example with item 3 at 0–100 and item 4 at 110–210: a cursor at 150 is left of item 4's
        // midpoint 160 and gives 4; 170 gives 5; the gap at 105 gives 4; anything before 0 gives
        // 3.
        for (int i = 0; i < realized.Count; i++)
        {
            var (index, start, end) = realized[i];
            if (mousePos < start && i == 0)
                return index;

            if (mousePos >= start && mousePos <= end)
            {
                double mid = (start + end) / 2;
                return mousePos < mid ? index : index + 1;
            }

            if (i + 1 < realized.Count)
            {
                double nextStart = realized[i + 1].Start;
                if (mousePos > end && mousePos < nextStart)
                    return index + 1;
            }
        }

        // A cursor past every realized item means after the last realized one, capped at count.
        return Math.Min(realized.Last().Index + 1, count);
    }

    private void OnStackElementDragOver(object? sender, DragEventArgs e)
    {
        // Only a stack drag is accepted here; anything else gets no effect.
        if (!_isDraggingStack)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;

        if (DataContext is not MainWindowViewModel vm) return;

        if (sender is not Control container) return;

        // The target index is recomputed on every drag-over event, and the highlight is redrawn
        // for it.
        var pos = e.GetPosition(container);
        _dropTargetIndex = CalcStackTargetIndex(container, pos, vm);
        UpdateStackDropVisual(vm);

        // Auto-scroll по краям (единый таймер, направление обновляется)
        var sv = GetScrollViewer();
        if (sv != null)
        {
            // Edge detection uses the cursor relative to the ScrollViewer, i.e. its visible
            // viewport, not the list content.
            var svPos = e.GetPosition(sv);
            HandleAutoScroll(svPos, vm.IsVertical);
        }
    }

    private void HandleAutoScroll(Point pos, bool isVertical)
    {
        var sv = GetScrollViewer();
        if (sv == null) { StopAutoScroll(); return; }
        var bounds = sv.Bounds.Size;

        // Within ScrollThreshold of the start edge the list scrolls back, within it of the end
        // edge it scrolls forward, and anywhere else scrolling stops.
        double mousePos = isVertical ? pos.Y : pos.X;
        double viewportSize = isVertical ? bounds.Height : bounds.Width;

        if (mousePos < ScrollThreshold)
        {
            _scrollDirection = -1;
            // StartAutoScroll keeps the current speed when the timer is already running, so a
            // sustained edge hover keeps accelerating.
            StartAutoScroll();
        }
        else if (mousePos > viewportSize - ScrollThreshold)
        {
            _scrollDirection = 1;
            StartAutoScroll();
        }
        else
        {
            StopAutoScroll();
        }
    }

    private void AutoScrollTick(object? sender, EventArgs e)
    {
        // A finished drag or a cleared direction stops the timer from inside the tick.
        if (!_isDraggingStack || _scrollDirection == 0)
        {
            StopAutoScroll();
            return;
        }

        // Velocity grows by 400 × 0.01 = 4 px/s per tick up to 600, and each tick moves velocity ×
        // 0.01 px. Starting from 160, the first tick moves 1.64 px and the cap is reached after
        // 110 ticks.
        _scrollVelocity = Math.Min(ScrollMaxVelocity,
            _scrollVelocity + ScrollAccelPerSec * ScrollDt);
        double delta = _scrollVelocity * ScrollDt;

        // Отсечка ниже 0.1px не рисуем — анти-jitter при старте
        if (delta < 0.1) return;

        if (DataContext is not MainWindowViewModel vm) return;
        var sv = GetScrollViewer();
        if (sv == null) return;

        var current = sv.Offset;
        // Only the list's scroll axis moves, and the offset is never taken below 0.
        var target = vm.IsVertical
            ? new Vector(current.X, Math.Max(0, current.Y + _scrollDirection * delta))
            : new Vector(Math.Max(0, current.X + _scrollDirection * delta), current.Y);

        if (target == current) return; // Достигли края

        sv.Offset = target;
        // Reapplies the highlight classes for the stored _dropTargetIndex after scrolling; the
        // index itself is only recomputed on the next drag-over.
        UpdateStackDropVisual(vm);
    }

    private void OnStackElementDrop(object? sender, DragEventArgs e)
    {
        // Any early return below leaves cleanup to the finally block in
        // OnStackElementPointerPressed.
        if (!_isDraggingStack) return;

        if (DataContext is not MainWindowViewModel vm) return;
        if (sender is not Control container) return;

        if (_dragStackIndex is not int sourceIndex) return;
        if (sourceIndex < 0 || sourceIndex >= vm.ListStackElements.Count) return;

        var pos = e.GetPosition(container);
        // Recomputed from the drop point instead of taken from _dropTargetIndex.
        int targetIndex = CalcStackTargetIndex(container, pos, vm);

        if (targetIndex < 0 || targetIndex > vm.ListStackElements.Count) return;
        if (sourceIndex == targetIndex) return;

        // The target is an insertion index in the list before the move, and removing the source
        // shifts later items up by one. So dragging item 1 to insertion point 4 becomes Move(1,
        // 3), and insertion point source + 1 becomes a move onto itself.
        if (targetIndex > sourceIndex)
            targetIndex--;

        vm.ListStackElements.Move(sourceIndex, targetIndex);
        _dragStackIndex = null;
        _isDraggingStack = false;
        ClearStackDropVisual();
        StopAutoScroll();

        e.Handled = true;
    }

    private void ClearStackDropVisual()
    {
        // Removes both drop highlights, then stack-dragover from every realized container,
        // including the source outline that UpdateStackDropVisual puts back.
        if (_prevDropBorder != null)
        {
            _prevDropBorder.Classes.Remove("drop-target");
            _prevDropBorder = null;
        }

        if (_prevDropLastBorder != null)
        {
            _prevDropLastBorder.Classes.Remove("drop-target-last");
            _prevDropLastBorder = null;
        }

        ClearDragoverOnAll();
    }

    private void ClearDragoverOnAll()
    {
        // Only direct children of the items panel are visited, which are the realized
        // ListBoxItems.
        var vsp = FindStackPanel();
        if (vsp == null) return;
        foreach (var child in vsp.GetVisualChildren())
        {
            if (child is ListBoxItem lbi && FindStackRootBorder(lbi) is { } border)
                border.Classes.Remove("stack-dragover");
        }
    }

    /// <summary>
    /// ??= repeats the search while no ScrollViewer is found, and caches the first one below the
    /// list box once it is.
    /// </summary>
    private ScrollViewer? GetScrollViewer() =>
        _scrollViewer ??= MainGridListBox.FindDescendantOfType<ScrollViewer>();

    /// <summary>
    /// Recursive variant that clears stack-dragover on every ListBoxItem anywhere under the given
    /// visual.
    /// </summary>
    private static void WalkClearDragover(Visual visual)
    {
        if (visual is ListBoxItem lbi && FindStackRootBorder(lbi) is { } border)
            border.Classes.Remove("stack-dragover");

        foreach (var child in visual.GetVisualChildren())
            WalkClearDragover(child);
    }

    private void UpdateStackDropVisual(MainWindowViewModel vm)
    {
        // Clears the previous highlights before applying new ones, so at most one border carries a
        // drop class at a time.
        ClearStackDropVisual();
        ClearDragoverOnAll();

        int idx = _dropTargetIndex;
        int count = vm.ListStackElements.Count;

        // An index inside the list marks the stack the drop would go before. Index == count marks
        // the last stack with drop-target-last to show insertion after it. A container that is not
        // realized gets no highlight.
        if (idx >= 0 && idx < count)
        {
            var container = MainGridListBox.ContainerFromIndex(idx) as ListBoxItem;
            var border = container != null ? FindStackRootBorder(container) : null;
            if (border != null)
            {
                border.Classes.Add("drop-target");
                _prevDropBorder = border;
            }
        }
        else if (idx == count && count > 0)
        {
            var container = MainGridListBox.ContainerFromIndex(count - 1) as ListBoxItem;
            var border = container != null ? FindStackRootBorder(container) : null;
            if (border != null)
            {
                border.Classes.Add("drop-target-last");
                _prevDropLastBorder = border;
            }
        }

        // Подсветка drag-source outline (_dragSourceBorder может быть убрана ClearDragoverOnAll)
        if (_dragSourceBorder != null)
            _dragSourceBorder.Classes.Add("stack-dragover");
    }

    private void StartAutoScroll()
    {
        // Velocity is reset to the base speed only when the timer was idle, so a running scroll
        // keeps its speed when the direction flips.
        if (!_autoScrollTimer.IsEnabled)
        {
            _scrollVelocity = ScrollBaseVelocity;
            _autoScrollTimer.Start();
        }
    }

    private void StopAutoScroll()
    {
        // Clearing direction and velocity means the next StartAutoScroll begins again from
        // ScrollBaseVelocity.
        _scrollDirection = 0;
        _scrollVelocity = 0;
        if (_autoScrollTimer.IsEnabled)
            _autoScrollTimer.Stop();
    }

    /// <summary>
    /// Ищет containerBorder для Stack-элемента по любому контролу внутри его ListBoxItem'а.
    /// ListBoxItem.Border — это containerBorder (align-stretch, spacing-*, stack-hover/dragover/drop-target).
    /// </summary>
    private static Border? FindStackRootBorder(Control? control)
    {
        // Accepts the ListBoxItem itself or any control inside one; a null control, or one outside
        // any ListBoxItem, gives null.
        var lbi = control as ListBoxItem ?? control?.FindAncestorOfType<ListBoxItem>();

        if (lbi == null) return null;

        // Ищем containerBorder через именной контрол (x:Name="StackRootBorder")
        return lbi.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Name == "StackRootBorder");
    }

    private static Section? FindSectionAncestorDataContext(Control control) => FindAncestorDataContext<Section>(control);

    /// <summary>
    /// The stack list item that holds the visual, or null outside the list.
    /// </summary>
    private static ListBoxItem? FindElementItemForVisual(Control control) => control.FindAncestorOfType<ListBoxItem>();
}
