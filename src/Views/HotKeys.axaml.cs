/*
 * Shows the keyboard shortcuts that HotKeysViewModel lists.
 */
using Avalonia.Controls;

namespace MultiTables.Views;

public partial class HotKeys : Window
{
    public HotKeys()
    {
        InitializeComponent();
    }
}
