/*
 * Binding converters for font weight, font style, orientation and numeric inputs, plus two
 * multi-value converters that divide or multiply two doubles. Bad or missing inputs are turned
 * into fallbacks such as NaN, UnsetValue or a default number instead of throwing. The one
 * exception is the orientation converter, which is one-way.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace MultiTables.Converters;

/// <summary>
/// Maps true to Bold and anything else, null included, to Normal; converting back gives true only
/// for Bold.
/// </summary>
public class BoolToFontWeightConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? FontWeight.Bold : FontWeight.Normal;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is FontWeight w && w == FontWeight.Bold;
}

public class BoolToFontStyleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? FontStyle.Italic : FontStyle.Normal;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is FontStyle s && s == FontStyle.Italic;
}

public class NullableIntConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Ints and doubles pass through unchanged, so a double stays a double. Otherwise the
        // parameter is parsed as an int fallback, and without a parsable one the result is 10.
        if (value is int i) return i;
        if (value is double d) return d;
        if (parameter is string ps && int.TryParse(ps, out var fallback))
            return fallback;
        return 10;
    }

    /// <summary>
    /// Numeric editor values come back as double; anything else returns the converter parameter.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            decimal dec => (double)dec,
            double d => d,
            int i => (double)i,
            _ => parameter
        };
}

public class DivideConverter : IMultiValueConverter
{
    public static readonly DivideConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Fewer than two inputs leaves the target unset, and a non-double input gives NaN.
        if (values.Count < 2)
            return AvaloniaProperty.UnsetValue;

        double a, b;
        if(values[0] is double da && values[1] is double db)
        {
            a = da;
            b = db;
        }
        else
        {
            return double.NaN;
        }

        // A zero divisor gives NaN rather than infinity; inputs 100 and 4 give 25.
        if (double.IsNaN(a) || b == 0d || double.IsNaN(b))
            return double.NaN;

        return a / b;
    }
}

public class MultiplyConverter : IMultiValueConverter
{
    public static readonly MultiplyConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Follows the same input rules as DivideConverter, without the zero check; boxed ints
        // don't count as doubles and give NaN.
        if (values.Count < 2)
            return AvaloniaProperty.UnsetValue;

        double a, b;
        if (values[0] is double da && values[1] is double db)
        {
            a = da;
            b = db;
        }
        else
        {
            return double.NaN;
        }

        if (double.IsNaN(a) || double.IsNaN(b))
            return double.NaN;

        return a * b;
    }
}

public class BoolToOrientationConverter : IValueConverter
{
    /// <summary>
    /// Only true gives Vertical; false, null or non-bool values give Horizontal.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is bool isVertical && isVertical ? Orientation.Vertical : Orientation.Horizontal;

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public class TextAlignmentToHorizontalAlignmentConverter : IValueConverter
{
    /// <summary>
    /// Left, Center and Right map to the same horizontal alignment; anything else stretches.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value switch
        {
            TextAlignment.Left => HorizontalAlignment.Left,
            TextAlignment.Center => HorizontalAlignment.Center,
            TextAlignment.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Stretch
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public class NullOrEmptyToValueConverter : IValueConverter
{
    /// <summary>
    /// A null or empty string shows the converter parameter instead; any other value passes through.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null || value as string == "" ? parameter : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
