using RennoNo.Localization;

namespace Localization;

/// <summary>Préférence utilisateur pour la langue de l’interface.</summary>
public static class LanguagePreference
{
    /// <summary>Valeur persistée pour suivre le système ou le profil.</summary>
    public const string AutoCode = "auto";

    /// <summary>Valeur persistée pour le français.</summary>
    public const string FrenchCode = "fr";

    /// <summary>Valeur persistée pour l’anglais.</summary>
    public const string EnglishCode = "en";

    /// <summary>Convertit une valeur persistée en préférence typée.</summary>
    public static PreferenceDeLangue ParsePreference(string? valeur)
    {
        var normalisee = (valeur ?? string.Empty).Trim().TrimStart('\uFEFF').Trim();
        if (string.Equals(normalisee, FrenchCode, StringComparison.OrdinalIgnoreCase))
        {
            return PreferenceDeLangue.Francais;
        }
        if (string.Equals(normalisee, EnglishCode, StringComparison.OrdinalIgnoreCase))
        {
            return PreferenceDeLangue.Anglais;
        }

        return PreferenceDeLangue.Automatique;
    }

    /// <summary>Convertit une préférence en valeur persistée stable.</summary>
    public static string ToCode(PreferenceDeLangue preference) => preference switch
    {
        PreferenceDeLangue.Francais => FrenchCode,
        PreferenceDeLangue.Anglais => EnglishCode,
        _ => AutoCode,
    };

    /// <summary>Résout une préférence contre la culture du système.</summary>
    public static string ToCultureCode(PreferenceDeLangue preference, System.Globalization.CultureInfo cultureSysteme)
    {
        ArgumentNullException.ThrowIfNull(cultureSysteme);
        return preference switch
        {
            PreferenceDeLangue.Francais => FrenchCode,
            PreferenceDeLangue.Anglais => EnglishCode,
            _ => cultureSysteme.TwoLetterISOLanguageName == FrenchCode ? FrenchCode : EnglishCode,
        };
    }
}
