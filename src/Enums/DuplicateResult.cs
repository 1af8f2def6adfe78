/*
 * Answer for where a duplicated entry goes, or whether to skip duplicating.
 */
namespace MultiTables.Enums {
    public enum DuplicateResult {
        Nearby, // Duplicate to the nearby position
        End,    // Duplicate to the end of page
        Cancel  // do not duplicate
    }
}
