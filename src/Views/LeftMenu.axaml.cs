/*
 * Code-behind for the side menu; tab switching and panel opening come from markup bindings to
 * LeftMenuViewModel.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using i18n = MultiTables.i18n.Strings;

namespace MultiTables.Views;

public partial class LeftMenu : UserControl
{
    public LeftMenu()
    {
        // Builds the control tree from LeftMenu.axaml; without it the menu stays empty.
        InitializeComponent();
    }
}
