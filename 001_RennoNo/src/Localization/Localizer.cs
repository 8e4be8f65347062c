using System.Collections.Concurrent;
using System.Globalization;
using RennoNo.Localization;

namespace Localization;

/// <summary>
/// Les textes de l'interface dans la langue choisie. Aucune table de traduction n'accompagne le launcher :
/// une clé se rend par elle-même, qui est son libellé dans la langue où les textes sont écrits
/// (<see cref="LangueTexteDefaut"/>). Chaque texte rendu est retenu avec sa clé et ses arguments, pour que
/// <see cref="Resolve"/> le rende de nouveau après un changement de langue.
/// </summary>
public static class Localizer
{
    /// <summary>La langue dans laquelle les clés sont écrites.</summary>
    public const string LangueTexteDefaut = LanguagePreference.FrenchCode;

    private static readonly ConcurrentDictionary<string, (string Cle, object?[]? Arguments)> rendus = new(StringComparer.Ordinal);

    /// <summary>La préférence du joueur.</summary>
    public static PreferenceDeLangue Preference { get; private set; }

    /// <summary>Le code de la langue en vigueur (<c>fr</c> ou <c>en</c>).</summary>
    public static string Langue { get; private set; } =
        LanguagePreference.ToCultureCode(PreferenceDeLangue.Automatique, CultureInfo.CurrentUICulture);

    /// <summary>Applique une préférence et prévient les liens posés sur la langue.</summary>
    public static void SetPreference(PreferenceDeLangue preference)
    {
        Preference = preference;
        Langue = LanguagePreference.ToCultureCode(preference, CultureInfo.CurrentUICulture);
        LanguageNotifier.Instance.RaisePropertyChanged();
    }

    public static string Translate(string cle)
    {
        var texte = TranslateDefault(cle);
        rendus[texte] = (cle, null);
        return texte;
    }

    public static string TranslateFormat(string cle, params object?[] arguments)
    {
        var texte = string.Format(CultureInfo.GetCultureInfo(Langue), TranslateDefault(cle), arguments);
        rendus[texte] = (cle, arguments);
        return texte;
    }

    /// <summary>Le libellé d'une clé dans <see cref="LangueTexteDefaut"/> : la clé elle-même.</summary>
    public static string TranslateDefault(string cle) => cle ?? string.Empty;

    /// <summary>Vrai quand la langue en vigueur n'a pas de libellé propre pour la clé.</summary>
    public static bool NeedsFallback(string cle) => !string.Equals(Langue, LangueTexteDefaut, StringComparison.Ordinal);

    /// <summary>Vrai pour un texte que ce traducteur a lui-même rendu.</summary>
    public static bool IsCached(string? texte) => texte != null && rendus.ContainsKey(texte);

    /// <summary>Rend de nouveau, dans la langue en vigueur, un texte déjà rendu ; un autre texte reste tel quel.</summary>
    public static string Resolve(string? texte)
    {
        if (string.IsNullOrEmpty(texte) || !rendus.TryGetValue(texte, out var rendu))
            return texte ?? string.Empty;
        return rendu.Arguments == null ? Translate(rendu.Cle) : TranslateFormat(rendu.Cle, rendu.Arguments);
    }

    /// <summary><see cref="Resolve"/>, coupé à <paramref name="longueurMax"/> caractères.</summary>
    public static string TranslateTruncated(string texte, int longueurMax)
    {
        var rendu = Resolve(texte);
        return rendu.Length <= longueurMax ? rendu : rendu[..longueurMax];
    }
}
