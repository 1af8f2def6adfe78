/*
 * Code-behind for the main window that connects window, pointer, keyboard and drag events to the
 * sections and to a MainWindowViewModel held in DataContext. Each handler first checks that
 * DataContext is that view model and does nothing when it is not. The layout is rebuilt once when
 * the window loads, and again each time the view model reports a change to IsVertical. Activation
 * events are mirrored into IsWindowActive. Key handlers hand Ctrl+A and Ctrl+Z to a focused text
 * box before they act on sections.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using MultiTables.ViewModels;
using MultiTables.Models;
using System.Collections.Generic;
using System.Linq;
using MultiTables.Services;
using ReactiveUI;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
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
        var vm = DataContext as MainWindowViewModel;
        // Both collections are cleared so that only one axis has definitions after the switch.
        MainGrid.RowDefinitions.Clear();
        MainGrid.ColumnDefinitions.Clear();
        if (vm != null && vm.IsVertical)
        {
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetColumn(MainGridPreview, 2);
            // The row is reset to 0 because the stacked layout may have left the preview in row 2.
            Grid.SetRow(MainGridPreview, 0);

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

            Grid.SetRow(MainGridPreview, 2);
            Grid.SetColumn(MainGridPreview, 0);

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

        Section? hitSection = null;
        Control? current = visual as Control;
        while (current != null)
        {
            if (current.DataContext is Section section)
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

            if (this.DataContext is MainWindowViewModel vm)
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
}
