/*
 * Builds the media panel control from its markup and holds no logic of its own.
 */
using Avalonia.Controls;
using MultiTables.ViewModels;

namespace MultiTables.Views;

public partial class LeftMenuPage_Media : UserControl
{
    public LeftMenuPage_Media()
    {
        // DataContext is not set here, so the bindings rely on one supplied from outside.
        InitializeComponent();
    }
}
