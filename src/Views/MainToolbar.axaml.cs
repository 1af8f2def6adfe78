/*
 * Code-behind for the toolbar control, whose constructor loads the paired XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MultiTables.Views
{
    public partial class MainToolbar : UserControl
    {
        public MainToolbar()
        {
            // Without this call the control stays empty, with no buttons or bindings.
            this.InitializeComponent();
        }
    }
}
