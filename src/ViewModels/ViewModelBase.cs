using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using ReactiveUI;

namespace MultiTables.ViewModels;

public class ViewModelBase : ReactiveObject
{
    /// <summary>The program's main window, which owns its dialogs; null where no desktop lifetime runs.</summary>
    protected static Window? DesktopMainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
