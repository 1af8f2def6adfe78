/*
 * Left-right and up-down arrow icons, each given its icon class through EnumMember.
 */
using System.Runtime.Serialization;

namespace MultiTables.Enums {
    public enum VerticalIconType {
        [EnumMember(Value = "fa-solid fa-arrows-left-right")] ArrowLeftRight,
        [EnumMember(Value = "fa-solid fa-arrows-up-down")] ArrowUpDown
    }
}
