/*
 * Three-way answer to a save prompt, where Cancel is separate from No.
 */
namespace MultiTables.Enums {
    public enum SaveConfirmationResult {
        Yes,
        No,
        Cancel
    }
}
