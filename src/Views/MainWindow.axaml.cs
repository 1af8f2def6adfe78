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
/*
 * Code-behind for the main window, whose constructor only loads its declared markup.
 */
/*
 * Code-behind for the main window that connects window, pointer, keyboard and drag events to the
 * sections and to a MainWindowViewModel held in DataContext. Each handler first checks that
 * DataContext is that view model and does nothing when it is not. The layout is rebuilt once when
 * the window loads, and again each time the view model reports a change to IsVertical. Activation
 * events are mirrored into IsWindowActive. Key handlers hand Ctrl+A and Ctrl+Z to a focused text
 * box before they act on sections.
 */
/*
 * Starts drag-and-drop moves of single sections and of whole rows, and declares the snapshot
 * records for resizing the edges between sections or elements. A section drag stores the dragged
 * section and its owning element in fields, then hands a DataObject keyed "DragSection" to
 * DragDrop. A row drag stores the row's index in the view model list, sets a dragging flag and
 * outlines the row, then starts a drag keyed "DragStackIndex". Both handlers release pointer
 * capture and mark the press handled before dragging, and ignore a COMException thrown by the
 * drag.
 */
/*
 * Builds the visual tree for one table section in code and wires its focus, pointer and drag-drop
 * handlers to the window. A Border sized by the section's Width holds a Grid. The Grid layers a
 * rotatable panel (picture, text box, vector graphic), a selection overlay, a move grip and a
 * right-edge resize strip. Most bindings resolve against the inherited data context, but the two
 * handle scales read HandleScale from the window's own data context. Dropping format data copies
 * position and size onto the section only when the view model's SectionGeometryAvailable accepts
 * the new width and height.
 */
/*
 * Builds, in code, the visual tree for one stacked block and returns its outer border. That border
 * holds a single-cell grid where four drop markers overlay a two-row layout: a numbered drag
 * handle above, and below it a body grid with the print checkbox, a header holding the length
 * editor and delete button, the zoomable element presenter, and the add-row and clone buttons.
 * Most bindings resolve against the block's own data context. Print-selection mode, preview mode
 * and the clone command come from the nearest ItemsControl's data context, and ViewScale comes from the
 * Window's. Pointer events on the handle go to the class's OnStackElement handlers, and the
 * presenter gets its panel and item views from CreateElementsPanel and CreateElementView.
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
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MultiTables.Models;
using MultiTables.Services;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using MultiTables.i18n;
using ReactiveUI;
using Avalonia.Controls.Templates;
using Avalonia.Platform;
using Avalonia.Layout;
using MultiTables.Converters;
using System.Net.Http.Headers;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System.Reactive.Subjects;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Presenters;
using Avalonia.Skia;
using Projektanker.Icons.Avalonia;
using SkiaSharp;
using Svg.Skia;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The section being dragged and the element it came from. They are set when a handle is
    /// pressed, and OnSectionDrop reads them to choose between an internal move and a cross-element
    /// transfer.
    /// </summary>
    private Models.Section? _dragSection;
    private Models.Element? _dragSourceElement;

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
        Models.StackElements stack, Models.Element currentElement)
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
    private static void CollectBoundariesFrom(Models.Element source, List<double> boundaries)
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
        if (border.DataContext is not Models.Section leftSection) return;

        var parentElement = FindAncestorDataContext<Models.Element>(border);
        if (parentElement == null) return;

        int idx = parentElement.Sections.IndexOf(leftSection);
        if (idx < 0 || idx >= parentElement.Sections.Count - 1) return;

        var rightSection = parentElement.Sections[idx + 1];
        var parentStack = FindAncestorDataContext<Models.StackElements>(border);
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
                if (dist < bestDist && dist <= 5)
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
        if (border.DataContext is not Models.Element element) return;

        var stack = FindAncestorDataContext<Models.StackElements>(border);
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
        Models.Section? section = control.DataContext as Models.Section;

        // Если это был внутренний polotno whole-section handle — ищем родительский Section
        if (section == null)
            section = FindSectionAncestorDataContext(control);

        if (section == null) return;

        var element = FindAncestorDataContext<Models.Element>(control);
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
        if (b.DataContext is Models.Section dropSection)
            dropSection.IsActive = false;

        // Цель для вставки — найти Element, к которому принадлежит drop-target
        var targetElement = FindAncestorDataContext<Models.Element>(b);
        if (targetElement == null) return;

        // Индекс вставки: позиция, на которую указывает курсор
        int insertIndex = targetElement.Sections.IndexOf(
            b.DataContext as Models.Section ?? targetElement.Sections.FirstOrDefault());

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
        var stackElement = control.DataContext as Models.StackElements;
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

    public MainWindow()
    {
        // Named controls and markup bindings exist only once this call returns.
        InitializeComponent();
        MainGridListBox.ItemTemplate = new FuncDataTemplate<StackElements>((_, _) => CreateStackElementView());
        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ScrollDt) };
        _autoScrollTimer.Tick += AutoScrollTick;
        DataContextChanged += VmDataContextChanged;
        Activated += OnActivated;
        Deactivated += OnDeactivated;
        Opened += OnOpened;
        Closed += OnClosed;
        Loaded += OnWindowLoaded;
        AddHandler(KeyDownEvent, OnSelectAllKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnSectionPointerPreview, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnPointerWheelChanged, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private static Section? FindSectionAncestorDataContext(Control control) => FindAncestorDataContext<Section>(control);

    /// <summary>
    /// The stack list item that holds the visual, or null outside the list.
    /// </summary>
    private static ListBoxItem? FindElementItemForVisual(Control control) => control.FindAncestorOfType<ListBoxItem>();

    /// <summary>
    /// One element row from the ElementTemplate markup, its sections built by BuildSectionView.
    /// </summary>
    private Control CreateElementView()
    {
        var view = ((IDataTemplate)this.FindResource("ElementTemplate")!).Build(null)!;
        var sections = ((Grid)view).Children.OfType<ItemsControl>().First();
        sections.ItemTemplate = new FuncDataTemplate<Section>((section, scope) => BuildSectionView(section, scope));
        return view;
    }

    /// <summary>
    /// Element rows stack downwards, 2 px apart as StackElements.RecalculationSizes counts them.
    /// </summary>
    private Panel CreateElementsPanel() => new StackPanel { Spacing = 2 };

    /// <summary>
    /// Starts at the control's visual parent, not the control itself, and returns the first
    /// DataContext of type T. Gives null when no ancestor matches or when control is null.
    /// </summary>
    private static T? FindAncestorDataContext<T>(Control control) where T : class
    {
        for (var visual = control?.GetVisualParent(); visual != null; visual = visual.GetVisualParent())
        {
            if (visual is Control c && c.DataContext is T vm)
                return vm;
        }
        return null;
    }
    /// <summary>
    /// Each new view model gets a PropertyChanged subscription, so flipping IsVertical rebuilds the
    /// grid through VerticalStyle.
    /// </summary>
    private void VmDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainWindowViewModel.IsVertical))
                    VerticalStyle();
            };
        }
    }
    /// <summary>
    /// Replaces MainGrid's definitions with three star/auto/star tracks. When IsVertical is true
    /// these are columns, with the splitter in column 1 and the preview in column 2. Otherwise they
    /// are rows, with the splitter in row 1 and the preview in row 2. A missing view model falls
    /// into the stacked branch.
    /// </summary>
    private void VerticalStyle()
    {
        var DataContext = this.DataContext as MainWindowViewModel;
        // Both collections are cleared so that only one axis has definitions after the switch.
        MainGrid.RowDefinitions.Clear();
        MainGrid.ColumnDefinitions.Clear();
        if (DataContext != null && DataContext.IsVertical)
        {
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetColumn(MainGridPreviw, 2);
            // The row is reset to 0 because the stacked layout may have left the preview in row 2.
            Grid.SetRow(MainGridPreviw, 0);

            Grid.SetColumn(MainGridSplitter, 1);
            Grid.SetRow(MainGridSplitter, 0);

            // Swapping the classes keeps exactly one orientation class on each control, whichever
            // layout came before.
            MainGridSplitter.Classes.Remove("split_MainPreview_horizontal");
            MainGridSplitter.Classes.Add("split_MainPreview_vertical");
            MainGridListBox.Classes.Remove("test_hor");
            MainGridListBox.Classes.Add("test_vert");
        }
        else
        {
            MainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            MainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            MainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            Grid.SetRow(MainGridPreviw, 2);
            Grid.SetColumn(MainGridPreviw, 0);

            Grid.SetRow(MainGridSplitter, 1);
            Grid.SetColumn(MainGridSplitter, 0);

            MainGridSplitter.Classes.Remove("split_MainPreview_vertical");
            MainGridSplitter.Classes.Add("split_MainPreview_horizontal");
            MainGridListBox.Classes.Remove("test_vert");
            MainGridListBox.Classes.Add("test_hor");
        }
    }

    /// <summary>
    /// IsWindowActive becomes true on Opened and Activated, and false on Deactivated and Closed.
    /// </summary>
    private void SetWindowActive(bool isActive)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.IsWindowActive = isActive;
    }
    private void OnActivated(object? sender, System.EventArgs e) => SetWindowActive(true);
    private void OnDeactivated(object? sender, System.EventArgs e) => SetWindowActive(false);
    private void OnOpened(object? sender, System.EventArgs e) => SetWindowActive(true);
    private void OnClosed(object? sender, System.EventArgs e) => SetWindowActive(false);
    private void OnWindowLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => VerticalStyle();

    private void OnSectionGotFocus(object? sender, Avalonia.Input.GotFocusEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is Section section)
        {
            if (DataContext is MainWindowViewModel vm)
                vm.OnSectionFocused(section);
        }
    }

    /// <summary>
    /// Offers Copy only when the payload carries files, so other drags show no drop effect.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(Avalonia.Input.DataFormat.File))
            return;

        // When several files are dropped, only the first one is used.
        var file = e.DataTransfer.TryGetFiles()?.FirstOrDefault();
        if (file is null)
            return;

        string path = file.Path.LocalPath;
        // Lowercasing lets ".PNG" or ".Jpg" pass the extension check.
        string ext = System.IO.Path.GetExtension(path).ToLower();

        var supported = new HashSet<string> { ".png", ".jpg", ".jpeg", ".bmp", ".svg", ".eps" };
        if (!supported.Contains(ext))
            return;

        var pos = e.GetPosition(this);
        // Hit-tests at the drop point, then walks logical parents until a control's DataContext is
        // a Section. If the hit visual is not a Control, the walk never starts and nothing is
        // assigned.
        var visual = this.GetVisualAt(pos);

        MultiTables.Models.Section? hitSection = null;
        Control? current = visual as Control;
        while (current != null)
        {
            if (current.DataContext is MultiTables.Models.Section section)
            {
                hitSection = section;
                break;
            }
            current = current.Parent as Control;
        }

        if (hitSection != null)
        {
            // A dropped image replaces the section's text.
            hitSection.ImagePath = path;
            hitSection.Text = null;
        }

        e.Handled = true;
    }
    /// <summary>
    /// Reacts only to left-button presses, walking visual parents from the event source. A drag or
    /// resize handle ends the walk, so those gestures never count as selection presses.
    /// </summary>
    private void OnSectionPointerPreview(object? sender, PointerPressedEventArgs e)
    {
        var pointerPoint = e.GetCurrentPoint(this);
        if (!pointerPoint.Properties.IsLeftButtonPressed)
            return;

        Control? current = e.Source as Control;
        while (current != null)
        {
            if (current is Border border)
            {
                if (border.Name == "DragHandle" || border.Name == "SectionResizeHandle")
                    return;

                if (border.Name == "SectionBorder")
                {
                    if (border.DataContext is Section section &&
                        DataContext is MainWindowViewModel vm)
                    {
                        bool isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                        bool isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

                        vm.OnSectionPressed(section, isCtrl, isShift);

                        // Plain clicks stay unhandled so they still reach the controls inside the
                        // section. Ctrl and Shift clicks are consumed as selection gestures.
                        if (isCtrl || isShift)
                            e.Handled = true;
                    }
                    return;
                }
            }
            current = current.GetVisualParent() as Control;
        }
    }

    /// <summary>
    /// When a text box outside a NumericUpDown has focus, the first Ctrl+A is left to the text box
    /// until its whole text is selected. For example, "abc" with a selection from 0 to 3, or an
    /// empty box, goes on to select all sections.
    /// </summary>
    private void OnSelectAllKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.A || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

        if (focused is TextBox tb && tb.FindAncestorOfType<NumericUpDown>() == null)
        {
            bool isAllTextSelected =
                string.IsNullOrEmpty(tb.Text) ||
                (tb.SelectionStart == 0 && tb.SelectionEnd == tb.Text.Length);

            if (!isAllTextSelected)
                return;
        }

        if (this.DataContext is MainWindowViewModel vm)
        {
            vm.SelectAllSections();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ctrl+Z undoes and Ctrl+Shift+Z redoes at view-model level. A focused plain text box keeps
    /// these keys for its own text undo.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focused is TextBox tb && tb.FindAncestorOfType<NumericUpDown>() == null)
                return;

            if (this.DataContext is MultiTables.ViewModels.MainWindowViewModel vm)
            {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    vm.ExecuteRedo();
                else
                    vm.ExecuteUndo();

                e.Handled = true;
            }
            return;
        }

        // Delete or Backspace strips images from every selected section that has one.
        if (e.Key != Key.Delete && e.Key != Key.Back)
            return;

        if (DataContext is MainWindowViewModel mainViewModel && mainViewModel.SelectedSections is { Count: > 0 })
        {
            bool handled = false;
            // Iterates a copy of the selection.
            foreach (var section in mainViewModel.SelectedSections.ToList())
            {
                if (!string.IsNullOrEmpty(section.ImagePath) ||
                    section.ImageBitmap is not null ||
                    section.IsSvg)
                {
                    // Captured before ImagePath is cleared, because the choice depends on
                    // ImagePath being null.
                    var bitmapForDispose = section.ImagePath == null ? section.ImageBitmap : null;
                    
                    section.IsCode = false;
                    section.ImagePath = null;
                    section.ImageBitmap = null;
                    section.IsSvg = false;
                    section.SvgContent = null;

                    if (bitmapForDispose != null)
                        BitmapDisposer.DisposeLater(bitmapForDispose);
                    
                    handled = true;
                }
            }
            // The key stays unhandled when no selected section had an image.
            if (handled)
            {
                e.Handled = true;
                mainViewModel.RaisePropertyChanged(nameof(MainWindowViewModel.SelectionIsCode));
            }
        }
    }

    /// <summary>
    /// Passes the panel's new width to the Element in its DataContext; a zero width is skipped.
    /// </summary>
    private void OnSectionsPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Control panel) return;
        if (panel.DataContext is not Element element) return;
        double newWidth = e.NewSize.Width;
        if (newWidth > 0) element.RecalculateSectionWidths(newWidth);
    }

    /// <summary>
    /// Returns the reciprocal of the view scale, for example 2 gives 0.5. Falls back to 1.0 when
    /// the scale is 0.0001 or less, which avoids dividing by zero.
    /// </summary>
    public double InverseViewScale =>
        GetViewScale() > 0.0001 ? 1.0 / GetViewScale() : 1.0;

    /// <summary>
    /// Values captured when dragging the edge between two neighboring sections: the sections, their
    /// owners, the pointer's starting X, both starting ratios with their sum, and the width they
    /// share.
    /// </summary>
    record SectionResizeState(
        Section Left,
        Section Right,
        Element ParentElement,
        StackElements ParentStack,
        double StartX,
        double StartLeftRatio,
        double StartRightRatio,
        double TotalRatio,
        double AvailableWidth
    );

    /// <summary>
    /// Values captured when dragging the boundary between an element and the next one in its row,
    /// measured from the pointer's starting Y.
    /// </summary>
    record ElementResizeState(
        Element Element,
        Element NextElement,
        StackElements ParentStack,
        double StartY,
        double StartElementRatio,
        double StartNextRatio,
        double TotalRatio
    );

    #region 设计器资源
    static readonly BoolToFontWeightConverter _boolToFontWeightConverter = new BoolToFontWeightConverter();
    static readonly BoolToFontStyleConverter _boolToFontStyleConverter = new BoolToFontStyleConverter();
    static readonly TextAlignmentToHorizontalAlignmentConverter _textAlignmentToHorizontalAlignmentConverter = new TextAlignmentToHorizontalAlignmentConverter();

    /// <summary>
    /// Builds a new vertical VirtualizingStackPanel template each time the property is read.
    /// </summary>
    static ITemplate<Panel?> MainGridDesignerPreviewPanel => new FuncTemplate<Panel?>(() => new VirtualizingStackPanel
    {
        Name = "MainGridDesignerPreview",
        CacheLength = 0.5,
        Orientation = Orientation.Vertical
    });
    #endregion

    #region 支持区块拖拽
    private async void Df_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control && control.DataContext is Section section)
        {
            // A section can only be dragged when an ancestor control has an Element as its
            // DataContext; otherwise nothing is recorded.
            var parentElement = FindAncestorDataContext<Element>(control);
            if (parentElement is { })
            {
                // 记录被拖拽的源数据
                _dragSection = section;
                _dragSourceElement = parentElement;

                e.Pointer.Capture(null);
                e.Handled = true;

                var dragData = new DataObject();
                dragData.Set("DragSection", section);

                try
                {
                    // The drag result is not used, and a COMException is caught so this async void
                    // handler does not throw.
                    var result = await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
                }
                catch (COMException) { }
            }
        }
    }
    #endregion

    #region 支持行拖拽
    async void StackBtn_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is TextBlock tb && DataContext is MainWindowViewModel vm && tb.DataContext is StackElements stack)
        {
            _dragStackIndex = vm.ListStackElements.IndexOf(stack);
            // IndexOf returns -1 for a row not in the list, so the handler returns before setting
            // any drag state.
            if (_dragStackIndex is null or < 0) return;

            _isDraggingStack = true;

            // ContainerFromIndex can give no container, and then the row is dragged without an
            // outline.
            var listItem = MainGridListBox.ContainerFromIndex(_dragStackIndex.Value) as ListBoxItem;
            var rowBorder = listItem != null ? FindStackRootBorder(listItem) : null;
            if (rowBorder != null)
            {
                rowBorder.Classes.Add("stack-dragover");
                _dragSourceBorder = rowBorder;
            }

            e.Pointer.Capture(null);
            e.Handled = true;

            var dragData = new DataObject();
            dragData.Set("DragStackIndex", _dragStackIndex.Value);

            try
            {
                await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
            }
            catch (COMException) { }
            finally
            {
                // This cleanup runs after a finished, cancelled or failed drag.
                _isDraggingStack = false;
                _dragStackIndex = null;
                ClearDragSourceOutline();
                ClearStackDropVisual();
                StopAutoScroll();
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns the outer Border and registers four named parts in the given scope. Content bindings
    /// have no explicit source, so they follow whatever data context the returned control inherits.
    /// </summary>
    private Control BuildSectionView(Section? section, INameScope scope)
    {
        var sectionBorder = new Border
        {
            Name = "SectionBorder",
            Padding = new Thickness(0),
            MinWidth = 1,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(5)
        };
        scope.Register("SectionBorder", sectionBorder);
        sectionBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SectionBackground"));
        // The view width tracks the model's VisualWidth, so changing it on the model resizes the
        // section. MinWidth 1 stops it from collapsing to zero.
        sectionBorder.Bind(Layoutable.WidthProperty, new Binding("VisualWidth"));
        // Makes the border a drop target. Its DragOver and Drop handlers both accept only
        // format-paint data whose size the view model approves.
        DragDrop.SetAllowDrop(sectionBorder, true);
        sectionBorder.AddHandler(DragDrop.DropEvent, OnSectionDrop);
        sectionBorder.AddHandler(DragDrop.DragOverEvent, OnSectionDragOver);

        var root = new Grid();
        sectionBorder.Child = root;

        var rotationHost = new LayoutTransformControl();
        root.Children.Add(rotationHost);
        var rotation = new RotateTransform();
        // The binding uses rotationHost as its source with a DataContext path, so the angle
        // follows the RotateAngle of the host's inherited data context. As a layout transform, the
        // rotation changes the measured bounds; a 90-degree turn swaps the content's width and
        // height during layout.
        rotation.Bind(RotateTransform.AngleProperty, new Binding("DataContext.RotateAngle") { Source = rotationHost });
        rotationHost.LayoutTransform = rotation;

        var content = new Panel();
        rotationHost.Child = content;

        // The `as` cast yields null if the resource is not a converter. The alignment bindings
        // then pass TextAlignment through unconverted.
        var alignmentConverter = this.FindResource("TextAlignmentToHorizontalAlignmentConverter") as IValueConverter;

        var imageBorder = new Border();
        content.Children.Add(imageBorder);
        imageBorder.Bind(Decorator.PaddingProperty, new Binding("ImagePadding"));
        var image = new Image { Stretch = Stretch.Uniform };
        imageBorder.Child = image;
        // The picture is hidden whenever ImageBitmap is null, so an empty section shows no image area.
        image.Bind(Visual.IsVisibleProperty, new Binding("ImageBitmap") { Converter = ObjectConverters.IsNotNull });
        image.Bind(Image.SourceProperty, new Binding("ImageBitmap"));
        image.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("HorizontalTextAlignment") { Converter = alignmentConverter });
        image.Bind(Layoutable.VerticalAlignmentProperty, new Binding("VerticalAlign"));

        var textBox = new TextBox
        {
            AcceptsReturn = true,
            ClipToBounds = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        textBox.Classes.Add("section_text");
        content.Children.Add(textBox);
        textBox.Bind(Visual.IsVisibleProperty, new Binding("ShowText"));
        // Line height equals font size, so a FontSize of 14 gives 14-pixel lines.
        textBox.Bind(TextBox.LineHeightProperty, new Binding("FontSize"));
        textBox.Bind(TextBox.TextProperty, new Binding("Text"));
        textBox.Bind(TemplatedControl.FontFamilyProperty, new Binding("FontFamily"));
        textBox.Bind(TemplatedControl.FontSizeProperty, new Binding("FontSize"));
        textBox.Bind(TemplatedControl.FontWeightProperty, new Binding("IsBold") { Converter = this.FindResource("BoolToFontWeightConverter") as IValueConverter });
        textBox.Bind(TemplatedControl.FontStyleProperty, new Binding("IsItalic") { Converter = this.FindResource("BoolToFontStyleConverter") as IValueConverter });
        textBox.Bind(TextBox.TextAlignmentProperty, new Binding("HorizontalTextAlignment"));
        textBox.Bind(TextBox.VerticalContentAlignmentProperty, new Binding("VerticalAlign"));
        // Both scrollbars are hidden, so text that overflows is cut off by ClipToBounds instead of
        // scrolling.
        ScrollViewer.SetVerticalScrollBarVisibility(textBox, ScrollBarVisibility.Hidden);
        ScrollViewer.SetHorizontalScrollBarVisibility(textBox, ScrollBarVisibility.Hidden);
        // Focusing the text makes this section the view model's selected section.
        textBox.AddHandler(GotFocusEvent, OnSectionGotFocus);

        var svgBorder = new Border();
        content.Children.Add(svgBorder);
        svgBorder.Bind(Decorator.PaddingProperty, new Binding("ImagePadding"));
        var svgBox = new Viewbox { Stretch = Stretch.Uniform };
        svgBorder.Child = svgBox;
        svgBox.Bind(Layoutable.HorizontalAlignmentProperty, new Binding("HorizontalTextAlignment") { Converter = alignmentConverter });
        svgBox.Bind(Layoutable.VerticalAlignmentProperty, new Binding("VerticalAlign"));
        svgBox.Bind(Visual.IsVisibleProperty, new Binding("IsSvg"));
        // The window's markup asset URI is passed as the graphic's base URI. The fixed 512 by 512
        // size is scaled uniformly by the Viewbox to fit the padded area.
        var svg = new Avalonia.Svg.Skia.Svg(new Uri("avares://MultiTables/Views/MainWindow.axaml"))
        {
            Width = 512,
            Height = 512
        };
        svgBox.Child = svg;
        svg.Bind(Avalonia.Svg.Skia.Svg.SourceProperty, new Binding("SvgContent"));

        // The overlay is not hit-testable, so clicks and text input pass through to the content
        // beneath it.
        var selectionBorder = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF6F63FF)).ToImmutable(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromUInt32(0x336F63FF)).ToImmutable(),
            IsHitTestVisible = false
        };
        root.Children.Add(selectionBorder);
        selectionBorder.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

        // The grip sits at the top-left corner with ZIndex 10, above the content and the overlay.
        // Its absolute (0,0) transform origin makes scaling grow from that corner, so the grip
        // stays anchored there.
        var dragHandle = new Border
        {
            Name = "DragHandle",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 18,
            Height = 18,
            ZIndex = 10,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Background = Brushes.Transparent,
            RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
        };
        scope.Register("DragHandle", dragHandle);
        dragHandle.Classes.Add("drag-handle");
        root.Children.Add(dragHandle);
        dragHandle.AddHandler(PointerPressedEvent, OnDragHandlePointerPressed);
        var dragHandleScale = new ScaleTransform();
        // Source is the window itself, so HandleScale comes from the window's data context rather
        // than the section. Both axes share the same value.
        dragHandleScale.Bind(ScaleTransform.ScaleXProperty, new Binding("DataContext.InverseViewScale") { Source = this });
        dragHandleScale.Bind(ScaleTransform.ScaleYProperty, new Binding("DataContext.InverseViewScale") { Source = this });
        dragHandle.RenderTransform = dragHandleScale;
        dragHandle.Child = new Projektanker.Icons.Avalonia.Icon
        {
            Value = "fa-solid fa-grip-vertical",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The strip is 8 wide with a -4 right margin, which shifts it 4 pixels right of the grid's
        // right edge. ZIndex 20 keeps it above the grip.
        var resizeHandle = new Border
        {
            Name = "SectionResizeHandle",
            Width = 8,
            Margin = new Thickness(0, 0, -4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
            Background = Brushes.Transparent,
            ZIndex = 20
        };
        scope.Register("SectionResizeHandle", resizeHandle);
        root.Children.Add(resizeHandle);
        // Pressed, moved and released together form one drag-resize gesture on this strip.
        resizeHandle.AddHandler(PointerPressedEvent, OnSectionResizePressed);
        resizeHandle.AddHandler(PointerMovedEvent, OnSectionResizeMoved);
        resizeHandle.AddHandler(PointerReleasedEvent, OnSectionResizeReleased);
        // With the default centre origin, the strip scales about its middle, unlike the grip.
        var resizeHandleScale = new ScaleTransform();
        resizeHandleScale.Bind(ScaleTransform.ScaleXProperty, new Binding("DataContext.InverseViewScale") { Source = this });
        resizeHandleScale.Bind(ScaleTransform.ScaleYProperty, new Binding("DataContext.InverseViewScale") { Source = this });
        resizeHandle.RenderTransform = resizeHandleScale;
        // The bar is transparent and ignores hits, so all pointer input lands on the surrounding
        // strip. It is registered so it can be located by name.
        var resizeHandleBar = new Border
        {
            Name = "SectionResizeHandleBar",
            Width = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        };
        scope.Register("SectionResizeHandleBar", resizeHandleBar);
        resizeHandle.Child = resizeHandleBar;

        return sectionBorder;
    }


    /// <summary>
    /// Each call builds a separate tree that shares no controls with earlier calls, and it sets no
    /// data context.
    /// </summary>
    private Control CreateStackElementView()
    {
        // FindAncestor walks up from the bound control to the nearest ancestor of the given type,
        // so a path like "DataContext.X" reads that ancestor's data context instead of the block's
        // own.
        static Binding AncestorBinding(Type ancestorType, string path) => new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
        };

        // ZIndex 100 draws the marker above the block's content in the shared cell. Because it is
        // not hit-test visible, pointer presses pass through to the handle and buttons underneath.
        static Border CreateDropIndicator(string styleClass, string visibilityPath)
        {
            var indicator = new Border
            {
                ZIndex = 100,
                IsHitTestVisible = false
            };
            indicator.Classes.Add(styleClass);
            // A leading "!" in the path negates the bool, so the top/bottom pair shows for
            // vertical stacks and the left/right pair shows otherwise, never both.
            indicator.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return indicator;
        }

        var stackRootBorder = new Border { Name = "StackRootBorder" };
        var rootGrid = new Grid();
        stackRootBorder.Child = rootGrid;

        var topIndicator = CreateDropIndicator("stack-drop-indicator", "IsVertical");
        topIndicator.Height = 6;
        topIndicator.HorizontalAlignment = HorizontalAlignment.Stretch;
        topIndicator.VerticalAlignment = VerticalAlignment.Top;
        // A 6 px marker with a -3 margin sits centred on the border's edge, half outside and half
        // inside, and is inset 4 px from the corners; the other three markers mirror this.
        topIndicator.Margin = new Thickness(4, -3, 4, 0);
        rootGrid.Children.Add(topIndicator);

        var bottomIndicator = CreateDropIndicator("stack-drop-indicator-last", "IsVertical");
        bottomIndicator.Height = 6;
        bottomIndicator.HorizontalAlignment = HorizontalAlignment.Stretch;
        bottomIndicator.VerticalAlignment = VerticalAlignment.Bottom;
        bottomIndicator.Margin = new Thickness(4, 0, 4, -3);
        rootGrid.Children.Add(bottomIndicator);

        var leftIndicator = CreateDropIndicator("stack-drop-indicator", "!IsVertical");
        leftIndicator.Width = 6;
        leftIndicator.VerticalAlignment = VerticalAlignment.Stretch;
        leftIndicator.HorizontalAlignment = HorizontalAlignment.Left;
        leftIndicator.Margin = new Thickness(-3, 4, 0, 4);
        rootGrid.Children.Add(leftIndicator);

        var rightIndicator = CreateDropIndicator("stack-drop-indicator-last", "!IsVertical");
        rightIndicator.Width = 6;
        rightIndicator.VerticalAlignment = VerticalAlignment.Stretch;
        rightIndicator.HorizontalAlignment = HorizontalAlignment.Right;
        rightIndicator.Margin = new Thickness(0, 4, -3, 4);
        rootGrid.Children.Add(rightIndicator);

        // This grid is added after the markers, but their ZIndex still keeps them on top. The
        // handle takes row 0 at its own height and the body takes row 1.
        var contentGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        rootGrid.Children.Add(contentGrid);

        // LineHeight equal to Height centres the single line vertically. The transparent
        // background makes the whole 30×30 square hit-testable, not just the digits. The +10/-10
        // margins shift the handle 10 px down without changing the row space it takes.
        var dragHandle = new TextBlock
        {
            Width = 30,
            Height = 30,
            LineHeight = 30,
            TextAlignment = TextAlignment.Center,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 10, 0, -10)
        };
        Grid.SetRow(dragHandle, 0);
        dragHandle.Bind(TextBlock.TextProperty, new Binding("Index"));
        dragHandle.Classes.Add("stack-drag-handle");
        // Direct covers PointerEntered/PointerExited, which do not bubble, and Bubble covers
        // PointerPressed.
        dragHandle.AddHandler(PointerPressedEvent, OnStackElementPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        dragHandle.AddHandler(PointerEnteredEvent, OnStackElementHandlePointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        dragHandle.AddHandler(PointerExitedEvent, OnStackElementHandlePointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        contentGrid.Children.Add(dragHandle);

        // Column 0 holds only the checkbox, in row 1 beside the contents. Column 1 stacks the
        // header, the contents and the button row, and cells (0,0) and (2,0) stay empty.
        var bodyGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            Margin = new Thickness(10, 0, 10, 10)
        };
        Grid.SetRow(bodyGrid, 1);
        contentGrid.Children.Add(bodyGrid);

        var selectPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(selectPanel, 1);
        Grid.SetColumn(selectPanel, 0);
        bodyGrid.Children.Add(selectPanel);

        var selectCheckBox = new CheckBox();
        ToolTip.SetTip(selectCheckBox, Strings.SelectItem_ToolTip);
        selectCheckBox.Classes.Add("chk_box_select_print");
        // These controls are siblings of the inner presenter, not inside it, so the nearest
        // ItemsControl found is one above the returned border. FallbackValue false keeps the box
        // hidden when no such ancestor or property resolves.
        var selectVisibilityBinding = AncestorBinding(typeof(ItemsControl), "DataContext.IsPrintSelectionMode");
        selectVisibilityBinding.FallbackValue = false;
        selectCheckBox.Bind(Visual.IsVisibleProperty, selectVisibilityBinding);
        // CheckBox.IsChecked binds two-way by default, so ticking the box writes
        // IsSelectedForPrint on the block.
        selectCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsPrinting"));
        selectPanel.Children.Add(selectCheckBox);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(1)
        };
        Grid.SetRow(headerGrid, 0);
        Grid.SetColumn(headerGrid, 1);
        bodyGrid.Children.Add(headerGrid);

        var lengthPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Orientation = Orientation.Vertical
        };
        Grid.SetColumn(lengthPanel, 0);
        // The "!" negation hides the length editor while preview mode is on. Unlike the checkbox
        // binding, this one has no fallback value.
        lengthPanel.Bind(Visual.IsVisibleProperty, AncestorBinding(typeof(ItemsControl), "!DataContext.IsPreviewMode"));
        headerGrid.Children.Add(lengthPanel);

        var lengthLabel = new TextBlock { Text = Strings.Length };
        lengthLabel.Classes.Add("base_label");
        lengthPanel.Children.Add(lengthLabel);

        // Values are clamped to 5–1000. "0.#" shows at most one decimal, so 12 displays as "12"
        // and 12.5 as "12.5".
        var lengthUpDown = new NumericUpDown
        {
            Minimum = 5,
            Maximum = 1000,
            FormatString = "0.#",
            Increment = 1,
            MinWidth = 32,
            MinHeight = 1
        };
        // The converter is looked up once from this window's resources while the tree is built,
        // not from the block's own scope.
        lengthUpDown.Bind(NumericUpDown.ValueProperty, new Binding("Width")
        {
            Converter = (IValueConverter?)this.FindResource("NullableIntConverter"),
            ConverterParameter = "10"
        });
        lengthPanel.Children.Add(lengthUpDown);

        var deletePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        // In the Auto,*,Auto header the star column absorbs the spare width, which pushes delete
        // to the right edge and keeps length at the left.
        Grid.SetColumn(deletePanel, 2);
        headerGrid.Children.Add(deletePanel);

        var deleteButton = new Button();
        ToolTip.SetTip(deleteButton, Strings.DeleteItem_ToolTip);
        deleteButton.Classes.Add("format-btn");
        deleteButton.Classes.Add("fnt_size_20");
        Attached.SetIcon(deleteButton, "fa-regular fa-trash-can");
        // DeleteCommand comes from the block's own data context and gets no parameter.
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteElement"));
        deletePanel.Children.Add(deleteButton);

        var zoomHost = new LayoutTransformControl
        {
            Margin = new Thickness(1, 0, 1, 0),
            Padding = new Thickness(1)
        };
        Grid.SetRow(zoomHost, 1);
        Grid.SetColumn(zoomHost, 1);
        bodyGrid.Children.Add(zoomHost);

        var zoomTransform = new ScaleTransform();
        // X and Y each get their own binding instance, so one Zoom value scales both axes equally
        // (1.5 gives 150%). The transform is not part of the visual tree, so DefaultAnchor gives
        // the ancestor search zoomHost as its starting point.
        var scaleXBinding = AncestorBinding(typeof(Window), "DataContext.ViewScale");
        scaleXBinding.DefaultAnchor = new WeakReference(zoomHost);
        zoomTransform.Bind(ScaleTransform.ScaleXProperty, scaleXBinding);
        var scaleYBinding = AncestorBinding(typeof(Window), "DataContext.ViewScale");
        scaleYBinding.DefaultAnchor = new WeakReference(zoomHost);
        zoomTransform.Bind(ScaleTransform.ScaleYProperty, scaleYBinding);
        // As a layout transform, the scale changes the size reserved in layout, so the button row
        // moves with the zoom.
        zoomHost.LayoutTransform = zoomTransform;

        // Pixel snapping is turned off for element positions, and children extending past the
        // bound Width/Height are not clipped.
        var elementsPresenter = new ItemsControl
        {
            UseLayoutRounding = false,
            ClipToBounds = false
        };
        zoomHost.Child = elementsPresenter;
        elementsPresenter.Classes.Add("elements-presenter");
        elementsPresenter.Bind(ItemsControl.ItemsSourceProperty, new Binding("ElementsList"));
        elementsPresenter.Bind(Layoutable.WidthProperty, new Binding("VisualWidth"));
        elementsPresenter.Bind(Layoutable.HeightProperty, new Binding("VisualHeight"));
        elementsPresenter.ItemsPanel = new FuncTemplate<Panel?>(CreateElementsPanel);
        // The template ignores the item and builds a fresh element view each time; the item itself
        // becomes that view's data context.
        elementsPresenter.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateElementView());

        // The 28 px right margin keeps this button clear of the clone button, which shares the
        // cell at the right edge.
        var addRowButton = new Button { Margin = new Thickness(0, 0, 28, 0) };
        Grid.SetRow(addRowButton, 2);
        Grid.SetColumn(addRowButton, 1);
        ToolTip.SetTip(addRowButton, Strings.AddNewRow_ToolTip);
        addRowButton.Classes.Add("btn_plus_underline");
        Attached.SetIcon(addRowButton, "fa-solid fa-plus");
        addRowButton.Bind(Button.CommandProperty, new Binding("AddRowCommand"));
        bodyGrid.Children.Add(addRowButton);

        var cloneButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(cloneButton, 2);
        Grid.SetColumn(cloneButton, 1);
        ToolTip.SetTip(cloneButton, Strings.CloningItem_ToolTip);
        cloneButton.Classes.Add("format-btn");
        Attached.SetIcon(cloneButton, "fa-regular fa-clone");
        cloneButton.Bind(Button.CommandProperty, AncestorBinding(typeof(ItemsControl), "DataContext.CopyStackElement"));
        // An empty Binding passes the block's own data context as the parameter, so the ancestor's
        // single command knows which block to clone.
        cloneButton.Bind(Button.CommandParameterProperty, new Binding());
        bodyGrid.Children.Add(cloneButton);

        // Only the outer border is returned. Its bindings resolve once a data context and
        // ancestors reach it.
        return stackRootBorder;
    }
}
