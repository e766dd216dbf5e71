/*
 * One-way converter giving a string's first character, uppercased with the passed culture, or "?"
 * for blank or non-string input.
 */
using System.Globalization;

namespace GalviTec.Client.Converters;

public sealed class UserInitialConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo? culture)
    {
        var text = value as string;

        // Trim comes first, so "  ana" gives "A".
        return string.IsNullOrWhiteSpace(text)
            ? "?"
            : text.Trim()[..1].ToUpper(culture);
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
