/*
 * Starts drag-and-drop moves of single sections and of whole rows, and declares the snapshot
 * records for resizing the edges between sections or elements. A section drag stores the dragged
 * section and its owning element in fields, then hands a DataObject keyed "DragSection" to
 * DragDrop. A row drag stores the row's index in the view model list, sets a dragging flag and
 * outlines the row, then starts a drag keyed "DragStackIndex". Both handlers release pointer
 * capture and mark the press handled before dragging, and ignore a COMException thrown by the
 * drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.VisualTree;
using MultiTables.Converters;
using MultiTables.Models;
using MultiTables.ViewModels;
using System;
using System.Net.Http.Headers;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.Threading;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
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
                    // A COMException is caught so this async void handler does not throw.
                    await DragDrop.DoDragDrop(e, dragData, DragDropEffects.Move);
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
}
