/*
 * Code-behind that only loads this control's declared layout.
 */
using Avalonia.Controls;

namespace MultiTables.Views
{
    public partial class Preview : UserControl
    {
        public Preview()
        {
            // Named controls such as MainGridListBox exist only after this call.
            InitializeComponent();
        }
    }
}
