/*
 * Stores a single setting: whether the dark theme is on.
 */
namespace MultiTables.Models;

public class Config
{
    public bool IsDarkTheme { get; set; }
}
