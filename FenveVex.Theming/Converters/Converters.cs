/*
 * Value converters for XAML bindings that map booleans and nulls to Visibility, opacity or the
 * inverted boolean, and format values with a format string taken from the converter parameter. All
 * except InvertBoolConverter throw on ConvertBack, so they support only one-way bindings.
 */
namespace FenveVex.Theming.Converters;

using System.Globalization;
using System.Windows;
using System.Windows.Data;

public class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public bool Hidden { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and any non-bool value count as false. With Invert set, a null value therefore
        // becomes Visible.
        var flag = value is bool b && b;
        if (Invert)
        {
            flag = !flag;
        }
        // A false result maps to Hidden, which keeps its layout space, when Hidden is set.
        // Otherwise it maps to Collapsed.
        return flag ? Visibility.Visible : Hidden ? Visibility.Hidden : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InverseBoolToVisibilityConverter : BoolToVisibilityConverter
{
    public InverseBoolToVisibilityConverter()
    {
        Invert = true;
    }
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only null and the empty string collapse. Whitespace strings, 0 and false all count as
        // present.
        return value is not (null or "")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-bool values pass through unchanged. Because ConvertBack runs the same code, a
        // two-way binding inverts the value in both directions.
        return value is bool b ? !b : value!;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Convert(value, targetType, parameter, culture);
}

public sealed class BoolToOpacityConverter : IValueConverter
{
    public double FalseOpacity { get; set; } = 0.45;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a bool true gives full opacity. Null and non-bool values get FalseOpacity.
        return value is bool b && b ? 1.0 : FalseOpacity;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class StringFormatConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The parameter is a composite format with a {0} placeholder. For example, "{0:F1} ms"
        // with 3.14159 gives "3.1 ms", using the binding culture's decimal separator. A null value
        // becomes an empty string, and a malformed format returns the raw value.
        if (parameter is not string format || string.IsNullOrEmpty(format) || value is null)
        {
            return value ?? string.Empty;
        }

        try
        {
            return string.Format(culture, format, value);
        }
        catch (FormatException)
        {
            return value ?? string.Empty;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
