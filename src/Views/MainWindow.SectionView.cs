/*
 * Builds the visual tree for one table section in code and wires its focus, pointer and drag-drop
 * handlers to the window. A Border sized by the section's Width holds a Grid. The Grid layers a
 * rotatable panel (picture, text box, vector graphic), a selection overlay, a move grip and a
 * right-edge resize strip. Most bindings resolve against the inherited data context, but the two
 * handle scales read HandleScale from the window's own data context. Dropping format data copies
 * position and size onto the section only when the view model's SectionGeometryAvailable accepts
 * the new width and height.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MultiTables.Models;
using MultiTables.ViewModels;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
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
}
