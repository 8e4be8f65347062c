using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Localization;

namespace RennoNo.Converters;

/// <summary>Met un texte en capitales, selon les règles de la langue de l'interface.</summary>
public sealed class Capitales : IValueConverter
{
    public static readonly Capitales Instance = new();

    /// <summary>Le texte en capitales dans la langue en vigueur.</summary>
    public static string Appliquer(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);
        return texte.ToUpper(CultureInfo.GetCultureInfo(Localizer.Langue));
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string texte ? Appliquer(texte) : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException(Libelles.Cadre.ARebours);
    }
}
