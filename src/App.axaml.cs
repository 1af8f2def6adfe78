/*
 * Sets up and shows the main window when the app runs under the classic desktop lifetime.
 * Initialize loads the markup first. OnFrameworkInitializationCompleted then builds one service
 * container, resolves the main view model from it and makes that view model the window's
 * DataContext. Because every registration is a singleton, each service and view model resolved
 * from this container is shared.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using MultiTables.Services;
using MultiTables.ViewModels;
using MultiTables.Views;

namespace MultiTables;

public partial class App : Application
{
    /// <summary>
    /// Loads the markup that belongs to App, such as its styles and resources.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Registers the services and view models the main window joins; each is created once.
    /// </summary>
    public static ServiceProvider CreateServices() => new ServiceCollection()
        .AddSingleton<ObjectCloner>()
        .AddSingleton<IConfigService, ConfigService>()
        .AddSingleton<IThemeService, ThemeService>()
        .AddSingleton<IImageGeneratorService, ImageGeneratorService>()
        .AddSingleton<IStackElementsService, StackElementsService>()
        .AddSingleton<IUndoRedoService, UndoRedoService>()
        .AddSingleton<SectionSelectionService>()
        .AddSingleton<IKlemmeGeneratorService, KlemmeGeneratorService>()
        .AddSingleton<PrinterService>()
        .AddSingleton<ExcelCellPickerWindowViewModel>()
        .AddSingleton<ExcelBindingViewModel>()
        .AddSingleton<KlemmeSettingsViewModel>()
        .AddSingleton<LeftMenuViewModel>()
        .AddSingleton<PreviewViewModel>()
        .AddSingleton<PrinterSettingsViewModel>()
        .AddSingleton<MainWindowViewModel>()
        .BuildServiceProvider();

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the desktop lifetime gets a window; under any other lifetime no container is built.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = CreateServices();
            // GetRequiredService throws, instead of returning null, when the view model cannot be
            // resolved.
            desktop.MainWindow = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
