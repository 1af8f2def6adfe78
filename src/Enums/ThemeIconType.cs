/*
 * Maps each theme to an icon class string through EnumMember.
 */
using System.Runtime.Serialization;

namespace MultiTables.Enums {
    public enum ThemeIconType {
        [EnumMember(Value = "fa-solid fa-sun")] Light,
        [EnumMember(Value = "fa-solid fa-moon")] Dark
    }
}
