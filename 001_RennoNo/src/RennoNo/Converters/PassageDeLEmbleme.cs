/*
 * Turns the band's rectangle into the emblem passage from TileLayout.Fit on its width and height,
 * one way only.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Localization;

namespace RennoNo.Converters;

/// <summary>
/// Le passage de l'émblème à montrer, calculé d'après le rectangle de la bande.
/// </summary>
public sealed class PassageDeLEmbleme : IValueConverter
{
    public static readonly PassageDeLEmbleme Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Rect bande)
        {
            // Anything that is not a Rect, including null, yields 0 as a double.
            return 0d;
        }

        var emblemes = TileLayout.Fit(bande.Width, bande.Height, 0);
        // An empty layout also yields 0, so the target always receives a double.
        return emblemes.Vide ? 0d : emblemes.Passage;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
