/*
 * Code-behind for the main window, whose constructor only loads its declared markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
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
    }
}
