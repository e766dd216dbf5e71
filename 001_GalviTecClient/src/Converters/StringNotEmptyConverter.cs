/*
 * One-way binding converter yielding true only for a string with non-whitespace content; null and
 * non-string values give false, and ConvertBack throws.
 */
using System.Globalization;

namespace GalviTec.Client.Converters;

public sealed class StringNotEmptyConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo? culture)
    {
        return !string.IsNullOrWhiteSpace(value as string);
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
