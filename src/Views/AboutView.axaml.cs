/*
 * Backs the About window, whose layout and bindings live in its markup; the constructor only loads
 * that markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MultiTables.i18n;

namespace MultiTables.Views;

public partial class AboutView : Window
{
    public AboutView()
    {
        // Builds the window's controls from the markup; before this call the window has none of
        // them.
        InitializeComponent();
    }
}
