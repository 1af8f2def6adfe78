/*
 * Code-behind whose constructor only loads the control's Avalonia markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MultiTables.Views;

public partial class LeftMenuPage_KlemmeGenerator : UserControl
{
    public LeftMenuPage_KlemmeGenerator()
    {
        InitializeComponent();
    }
}
