/*
 * Turns a bound width into a bool that is true from 1280 upward, one way only.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace RennoNo.Converters;

/// <summary>
/// Vrai quand la largeur atteint 1280 px.
/// </summary>
public sealed class AuMoins1280 : IValueConverter
{
    public static readonly AuMoins1280 Instance = new();

    /// <summary>
    /// Exactly 1280 counts; NaN, null or any value that is not a double gives false.
    /// </summary>
    public static bool Tient(object? largeur)
        => largeur is double v && !double.IsNaN(v) && v >= 1280;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Tient(value);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
