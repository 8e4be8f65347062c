/*
 * Turns news items read from a file into display records in a chosen language, and also supplies a
 * fixed sample list. Each record formats its date through a localized format string whenever the
 * date text is read.
 */
using System.Collections.Generic;
using Localization;
using Melvato.Shared.Nouvelles;
using Resources;

namespace RennoNo.ViewModels;

public sealed record NouvelleDuJeu(System.DateOnly Date, string Titre, string Ligne)
{
    /// <summary>
    /// Recomputed on every read, so the date text follows whatever the Localizer returns at that
    /// moment.
    /// </summary>
    public string DateLue => Localizer.TranslateFormat(StringTable.StringSlot801(), Date);
}

public static class NouvellesDuJeu
{
    /// <summary>La nouvelle du fichier dans la langue donnée.</summary>
    public static NouvelleDuJeu ToGameNews(this NouvelleDuFichier nouvelle, string langue)
    {
        // Both the title and the sentence come from the one language-specific text returned for
        // this language.
        var texte = nouvelle.Dans(langue);
        return new NouvelleDuJeu(nouvelle.Date, texte.Titre, texte.Phrase);
    }

    /// <summary>
    /// Builds a new list on each call: three items dated one week apart, newest first, with titles
    /// and lines translated at call time.
    /// </summary>
    public static IReadOnlyList<NouvelleDuJeu> Exemples()
    {
        return [
            new NouvelleDuJeu(
                new System.DateOnly(2026, 10, 18),
                Localizer.Translate(StringTable.StringSlot807()),
                Localizer.Translate(StringTable.StringSlot808())),
            new NouvelleDuJeu(
                new System.DateOnly(2026, 10, 11),
                Localizer.Translate(StringTable.StringSlot809()),
                Localizer.Translate(StringTable.StringSlot810())),
            new NouvelleDuJeu(
                new System.DateOnly(2026, 10, 4),
                Localizer.Translate(StringTable.StringSlot811()),
                Localizer.Translate(StringTable.StringSlot812()))
        ];
    }
}
