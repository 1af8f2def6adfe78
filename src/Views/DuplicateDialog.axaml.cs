/*
 * Asks where a cloned stack goes; each button closes the window with its DuplicateResult, and
 * closing it otherwise gives null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MultiTables.Enums;

namespace MultiTables.Views;

public partial class DuplicateDialog : Window
{
    public DuplicateDialog()
    {
        InitializeComponent();
    }

    private void OnNearbyClick(object? sender, RoutedEventArgs e) => Close((DuplicateResult?)DuplicateResult.Nearby);

    private void OnEndClick(object? sender, RoutedEventArgs e) => Close((DuplicateResult?)DuplicateResult.End);
}
