/*
 * Code-behind for the main window; its constructor loads the declared markup and attaches the
 * window's handlers, whose bodies the other MainWindow files hold.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MultiTables.ViewModels;

namespace MultiTables.Views;

public partial class MainWindow : Window
{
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
}
