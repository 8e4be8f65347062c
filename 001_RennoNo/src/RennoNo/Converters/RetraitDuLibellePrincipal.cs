/*
 * Turns a width into the horizontal padding of a button's main label, with no vertical padding.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RennoNo.Converters;

/// <summary>
/// Le retrait du libellé principal d'un bouton.
/// </summary>
public sealed class RetraitDuLibellePrincipal : IValueConverter
{
    public static readonly RetraitDuLibellePrincipal Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Below 200 the padding is 18 on each side, so 150 gives (18, 0); 200 and up, NaN and
        // non-double values all give 30.
        var derriereIcone = value is double v && !double.IsNaN(v) && v < 200;
        return new Thickness(derriereIcone ? 18 : 30, 0);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
