/*
 * Each button handler closes the window with its own SaveConfirmationResult, which Avalonia hands
 * back to the caller awaiting ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MultiTables.Enums;

namespace MultiTables.Views;

public partial class SaveConfirmationDialog : Window
{
    public SaveConfirmationDialog()
    {
        // Loads the markup that binds each button's Click to a handler below.
        InitializeComponent();
    }

    private void OnYesClick(object? sender, RoutedEventArgs e)
    {
        Close(SaveConfirmationResult.Yes);
    }

    private void OnNoClick(object? sender, RoutedEventArgs e)
    {
        Close(SaveConfirmationResult.No);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(SaveConfirmationResult.Cancel);
    }
}
