/*
 * Binding converter that reports whether the bound string contains the converter parameter.
 */
using System;
using Avalonia.Data.Converters;

namespace MultiTables.Converters;

public class StringContainsConverter : IValueConverter
{
	public static StringContainsConverter Instance { get; } = new();

	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		if (value is string str && parameter is string param)
		{
			// Uses an ordinal, case-sensitive match; a non-string value or parameter gives false.
			return str.Contains(param);
		}
		return false;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// Hands the value back unchanged.
		return value!;
	}  
}
