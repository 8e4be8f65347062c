/*
 * Holds the support address and the translation keys of the support form as string constants. The
 * address comes from ContactsDeLEditeur.Support, imported by the using line, and that member must
 * itself be a constant for this declaration to compile. Keys are lowercase, hyphen-separated and
 * start with "demandes-support-", and the constants are listed in alphabetical order.
 */
using Melvato.Shared.Juridique;

namespace Localization;

/// <summary>Les clés de traduction de la fiche du support, et l'adresse du support.</summary>
public static class Loc
{
    /// <summary>L'adresse publiée du support, montrée et copiée telle quelle.</summary>
    public const string SupportAdresse = ContactsDeLEditeur.Support;

    /// <summary>
    /// Each key is its constant name split at capitals and joined by hyphens:
    /// DemandesSupportErreurMessageTropLong gives "demandes-support-erreur-message-trop-long".
    /// </summary>
    public const string DemandesSupportAutre = "demandes-support-autre";
    public const string DemandesSupportEnvoyeMessage = "demandes-support-envoye-message";
    public const string DemandesSupportErreurIdentifiantInvalide = "demandes-support-erreur-identifiant-invalide";
    public const string DemandesSupportErreurMessageTapage = "demandes-support-erreur-message-tapage";
    public const string DemandesSupportErreurMessageTropLong = "demandes-support-erreur-message-trop-long";
    public const string DemandesSupportErreurPseudoInvalide = "demandes-support-erreur-pseudo-invalide";
    public const string DemandesSupportFerme = "demandes-support-ferme";
    public const string DemandesSupportIdentifiantVide = "demandes-support-identifiant-vide";
    public const string DemandesSupportInjoignable = "demandes-support-injoignable";
    public const string DemandesSupportMessageCompteur = "demandes-support-message-compteur";
    public const string DemandesSupportPasParti = "demandes-support-pas-parti";
    public const string DemandesSupportSature = "demandes-support-sature";
    /// <summary>
    /// These two keys differ only by the "-sans-attente" suffix.
    /// </summary>
    public const string DemandesSupportTropDeMessages = "demandes-support-trop-de-messages";
    public const string DemandesSupportTropDeMessagesSansAttente = "demandes-support-trop-de-messages-sans-attente";
    public const string DemandesSupportVersions = "demandes-support-versions";
    public const string DemandesSupportVersionsComplete = "demandes-support-versions-complete";
}
