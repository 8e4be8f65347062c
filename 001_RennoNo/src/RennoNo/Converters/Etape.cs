/*
 * Turns a bool into the localized step label, using step 2 for true and step 1 otherwise.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Localization;

namespace RennoNo.Converters;

/// <summary>
/// Le chiffre d'une étape, vu de l'interface.
/// </summary>
public sealed class Etape : IValueConverter
{
    public static readonly Etape Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // False, null or any value that is not a bool all fall back to step 1.
        var mise = value is bool v && v;
        return Localizer.TranslateFormat(
            Libelles.BarreDeLaNouvelle.Etape,
            new object[] { mise ? 2 : 1 });
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
