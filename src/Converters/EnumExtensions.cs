/*
 * Reads the EnumMember value of an enum member, such as the icon class string of a code type.
 */
using System.Runtime.Serialization;

namespace MultiTables.Converters;

public static class EnumExtensions
{
    /// <summary>
    /// The member's EnumMember value, or its name when it has none; null gives an empty string.
    /// </summary>
    public static string GetEnumMemberValue(this Enum? value)
    {
        if (value is null) return string.Empty;
        var name = value.ToString();
        var member = value.GetType().GetField(name)?.GetCustomAttribute<EnumMemberAttribute>();
        return member?.Value ?? name;
    }
}
