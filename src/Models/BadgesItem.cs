/*
 * Carries one optional icon path string, which is null when unset.
 */
namespace MultiTables.Models;

public class BadgesItem
{
    public string? IconPath   { get; set; }
}
