/*
 * Handles the menu clicks that are not bound to view-model commands. It opens the contact and
 * guide URLs in the system's default handler and shows the hotkey, about and update windows as
 * modal dialogs owned by the window that holds this menu. Each dialog gets a new view model on
 * every click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MultiTables.ViewModels;
using System.Diagnostics;
using MultiTables.i18n;
using MultiTables.Services;
using System.Net.Http;

namespace MultiTables.Views
{
  public partial class MainMenu : UserControl
  {
    public MainMenu()
    {
      this.InitializeComponent();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
      // UseShellExecute lets the operating system open the URL with its default handler; without
      // it, .NET tries to start the string as an executable.
      Process.Start(new ProcessStartInfo
      {
        FileName = Strings.CylavioUrlContacts,
        UseShellExecute = true
      });
    }
    private void Guide_Click(object sender, RoutedEventArgs e)
    {
      Process.Start(new ProcessStartInfo
      {
        FileName = Strings.CylavioUrlGuide,
        UseShellExecute = true
      });
    }
    private void OpenHotKeys_Click(object sender, RoutedEventArgs e)
    {
      var hotKeys = new HotKeys { DataContext = new HotKeysViewModel() };
      hotKeys.ShowDialog(TopLevel.GetTopLevel(this) as Window);
    }
    public async void OpenAbout_Click(object sender, RoutedEventArgs e)
    {
      var about = new AboutView { DataContext = new AboutViewModel() };
      await about.ShowDialog(TopLevel.GetTopLevel(this) as Window);
    }

    private async void OpenUpdate_Click(object sender, RoutedEventArgs e)
    {
      // The update view model gets a release API for this owner and repository, plus a downloader,
      // both created anew on each click.
      var api = new GitHubApiService(new HttpClient(), "CYLAVIO-MARKING", "Tape-Releases");
      var downloader = new FileDownloaderService();
      var updateVm = new UpdateViewModel(api, downloader);
      var updateWin = new Update { DataContext = updateVm };
      await updateWin.ShowDialog(TopLevel.GetTopLevel(this) as Window);
    }
  }
}
