/*
 * Holds the dark or light choice, applies it to the running Avalonia application and saves it
 * through the config service. The constructor applies the saved choice at startup, and ToggleTheme
 * flips, applies, notifies and saves, in that order.
 */
using System;
using Avalonia;
using Avalonia.Styling;
using MultiTables.Converters;
using MultiTables.Enums;
using MultiTables.Models;
using ReactiveUI;

namespace MultiTables.Services;

public class ThemeService : ReactiveObject, IThemeService
{
    private readonly IConfigService _configService;

    private bool _isDarkTheme;
    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            this.RaiseAndSetIfChanged(ref _isDarkTheme, value);
            // The toggle icon shows the theme the user would switch to: dark mode gets the Light
            // value, and light mode the Dark value.
            FaStringToggleTheme = value ? ThemeIconType.Light.GetEnumMemberValue() : ThemeIconType.Dark.GetEnumMemberValue();
        }
    }

    private string _faStringToggleTheme = ThemeIconType.Dark.GetEnumMemberValue();
    public string FaStringToggleTheme
    {
        get => _faStringToggleTheme;
        private set => this.RaiseAndSetIfChanged(ref _faStringToggleTheme, value);
    }

    public event Action? ThemeChanged;

    public ThemeService(IConfigService configService)
    {
        _configService = configService;
        var config = _configService.LoadConfig();
        IsDarkTheme = config.IsDarkTheme;
        ApplyTheme();
    }

    public void ToggleTheme()
    {
        IsDarkTheme = !IsDarkTheme;
        ApplyTheme();
        ThemeChanged?.Invoke();
        var config = new Config { IsDarkTheme = IsDarkTheme };
        _configService.SaveConfig(config);
    }

    public void ApplyTheme()
    {
        // Does nothing before an Application exists.
        if (Application.Current is Application app)
        {
            app.RequestedThemeVariant = IsDarkTheme ? ThemeVariant.Dark : ThemeVariant.Light;
        }
    }
}
