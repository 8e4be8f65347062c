/*
 * Turns a bound height into a bool that is true from 600 upward, one way only.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace RennoNo.Converters;

/// <summary>
/// Vrai quand la hauteur atteint 600 px.
/// </summary>
public sealed class HautAuMoins600 : IValueConverter
{
    public static readonly HautAuMoins600 Instance = new();

    /// <summary>
    /// Exactly 600 counts; NaN, null or any value that is not a double gives false.
    /// </summary>
    public static bool Tient(object? hauteur)
        => hauteur is double v && !double.IsNaN(v) && v >= 600;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Tient(value);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
