/*
 * Maps each constant name to a fixed translation key string. Keys are dot-separated lowercase
 * segments, with underscores inside a segment: AccordMessageEnCours gives
 * "accord.message.en_cours". Each value is a const, so it is copied into calling code at compile
 * time, and changing one means rebuilding every user of it.
 */
namespace Localization;

/// <summary>Les clés de traduction de l'écran de l'accord des testeurs.</summary>
public static class Cles
{
    public const string AccordTitreIntro = "accord.titre.intro";
    public const string AccordTitreModif = "accord.titre.modif";
    public const string AccordIntroInitial = "accord.intro.initial";
    public const string AccordIntroModif = "accord.intro.modif";
    public const string AccordMessageIntro = "accord.message.intro";
    public const string AccordMessageModif = "accord.message.modif";
    public const string AccordMessageEnCours = "accord.message.en_cours";
    public const string AccordMessageRechargeEnsuite = "accord.message.recharge_ensuite";
    public const string AccordMessageCaseManquante = "accord.message.case_manquante";
    public const string AccordMessageNonEnvoyee = "accord.message.non_envoyee";
    public const string AccordMessageEtatInattendu = "accord.message.etat_inattendu";
    /// <summary>
    /// Unlike its neighbours, this key is shorter than its name: it is only "accord.ligne_version",
    /// without the later words.
    /// </summary>
    public const string AccordLigneVersionNumeroDateFormatee = "accord.ligne_version";
    public const string AccordAvisLangueAlternative = "accord.avis_langue_alternative";
    public const string AccordActionAccepterCoche = "accord.action.accepter_coche";
    public const string AccordActionAccepterNonCoche = "accord.action.accepter_non_coche";
    /// <summary>
    /// These last two keys use the "commun." prefix rather than "accord.".
    /// </summary>
    public const string CommunServeurIndisponible = "commun.serveur_indisponible";
    public const string CommunNavigateurIntrouvable = "commun.navigateur_introuvable";
}
