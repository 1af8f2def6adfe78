/*
 * Handles the Excel panel's clicks: releasing the pointer on a placeholder copies it to the
 * clipboard as "<$text>" and swaps in a green confirmation for 800 ms, while a cell button makes
 * its row's mapping the view model's current link.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using MultiTables.i18n;
using MultiTables.ViewModels;

namespace MultiTables.Views;

public partial class LeftMenuPage_Excel : UserControl
{
    private bool _isCopying = false;

    public LeftMenuPage_Excel()
    {
        InitializeComponent();
    }

    private async Task ShowCopiedNotification(TextBlock tb)
    {
        // A repeat click during the 800 ms returns here, so the confirmation is never saved as the
        // original text.
        if (_isCopying) return;
        _isCopying = true;

        var origText = tb.Text;
        var origForeground = tb.Foreground;

        tb.Text = Strings.Copied;
        tb.Foreground = Avalonia.Media.Brushes.Green;

        await Task.Delay(800);

        tb.Text = origText;
        tb.Foreground = origForeground;

        _isCopying = false;
    }

    private async void TextBlock_ElementId_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Skips text already showing the confirmation, so that word is not copied.
        if (sender is TextBlock textBlock && textBlock.Text != null && textBlock.Text != Strings.Copied)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync("<$" + textBlock.Text + ">");
            await ShowCopiedNotification(textBlock);
        }
    }

    private void CurrentExcelLink_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is not LinkExcel item)
            return;

        if (DataContext is LeftMenuViewModel vm)
            vm.Excel.CurrentExcelLink = item;
    }
}
