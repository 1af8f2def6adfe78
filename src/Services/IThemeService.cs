/*
 * Light/dark theme state with toggle and apply calls, plus the icon string for the toggle control.
 */
namespace MultiTables.Services
{
    public interface IThemeService
    {
        bool IsDarkTheme { get; set; }
        string FaStringToggleTheme { get; }
        void ToggleTheme();
        void ApplyTheme();

        event Action ThemeChanged;
    }
}
