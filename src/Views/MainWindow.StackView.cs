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
using System;
using System.Reactive;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using MultiTables.i18n;
using MultiTables.Models;
using MultiTables.Services;
using MultiTables.ViewModels;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using SkiaSharp;
using Svg.Skia;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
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
}
