using System.Linq;
using Localization;
using RennoNo.Services;
using Resources;

namespace RennoNo.ViewModels;

/// <summary>
/// Ce que saisit le pilote quand son application d'authentification est injoignable, et les messages
/// qui lui sont renvoyés.
/// </summary>
public static class CodesDeSecoursAuLauncher
{
    /// <summary>
    /// Longueur au-delà de laquelle une saisie n'est plus considérée comme un code.
    /// </summary>
    public const int LongueurMaximale = 20;

    private const int Caracteres = 12;

    /// <summary>
    /// Une saisie qui ressemble à un code : douze lettres ou chiffres, les espaces et les tirets mis à part.
    /// </summary>
    public static bool EstUnCodePlausible(string saisie)
    {
        if (string.IsNullOrWhiteSpace(saisie) || saisie.Length > LongueurMaximale)
            return false;

        return saisie.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-')
               && saisie.Count(char.IsAsciiLetterOrDigit) == Caracteres;
    }

    /// <summary>
    /// Le message qui correspond au code de refus renvoyé par l'authentificateur.
    /// </summary>
    public static string MessageDuRefus(string codeDuRefus, bool parCodeDeSecours)
    {
        if (codeDuRefus == StringTable.StringSlot787())
            return Localizer.Translate("launcher.codes.refus-racine-inconnue");
        if (codeDuRefus == StringTable.StringSlot788())
            return Localizer.Translate("launcher.codes.refus-racine-illisible");
        if (codeDuRefus == StringTable.StringSlot789())
            return Localizer.Translate("launcher.codes.refus-configuration-illisible");
        if (codeDuRefus == StringTable.StringSlot790())
            return Localizer.Translate("launcher.codes.refus-enveloppe-illisible");

        return Localizer.Translate(parCodeDeSecours
            ? "launcher.codes.refus-secours-execute"
            : "launcher.codes.refus-incorrect");
    }

    /// <summary>
    /// Le nombre de codes restants, annoncé au pilote juste après un code accepté.
    /// </summary>
    public static string AvisApresUnCode(int restants) =>
        restants != 1
            ? Localizer.TranslateFormat("launcher.codes.reste-plusieurs", new object[] { restants })
            : Localizer.Translate("launcher.codes.reste-un");
}
