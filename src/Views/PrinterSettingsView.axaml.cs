/*
 * Code-behind for the printer settings window, whose markup binds controls to view-model
 * properties and commands.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MultiTables.i18n;
using MultiTables.ViewModels;
using ReactiveUI;

namespace MultiTables.Views;

public partial class PrinterSettingsView : Window
{


    public PrinterSettingsView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
