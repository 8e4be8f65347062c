/*
 * Fixes the wire contract between the launcher and the support service as compile-time constants:
 * the routes, the JSON body type and size ceiling, the field names of the sent body, and the
 * refusal code strings returned in the code field. Both routes are built by concatenating
 * PrefixeDesRoutes, so changing the prefix moves them together. Because these are const, their
 * values are copied into each assembly compiled against them, so a changed value only takes effect
 * on a side once that side is rebuilt.
 */
namespace Melvato.Shared.Juridique.Support;

/// <summary>
///   Le contrat public du formulaire de support : ce que le launcher envoie et ce qu'il
///   accepte.
///   <para>
///     Routes séparées des routes publiques — <c>/support</c> plutôt que
///     <c>/about/support</c>.
///   </para>
///   <para>
///     <b>Les codes de refus sont la source.</b> Le launcher les reçoit dans le champ
///     <c>code</c> ; la phrase affichée, elle, est locale et changera au fil du temps.
///   </para>
/// </summary>
public static class ContratDuSupport
{
    /// <summary>Le préfixe commun des routes du support.</summary>
    public const string PrefixeDesRoutes = "/support";

    /// <summary>L'envoi — <c>POST</c>, corps JSON.</summary>
    public const string RouteDeLaDemande = PrefixeDesRoutes + "/demandes";

    /// <summary>La relève — <c>GET</c>, <c>{ "envoyes": n }</c>.</summary>
    public const string RouteDeLEtat = PrefixeDesRoutes + "/etat";

    /// <summary>
    /// Media type of the body posted to RouteDeLaDemande; it matches the JSON body whose field
    /// names follow.
    /// </summary>
    public const string TypeDuCorps = "application/json";

    /// <summary>
    ///   Le plafond du corps, en octets, partagé par les deux extrémités : 16 Ko au total.
    /// </summary>
    public const int OctetsDuCorpsAuPlus = 16 * 1024;

    // ----- Le corps envoyé -----

    /// <summary>
    ///   <b>Obligatoire, généré par le launcher pour chaque envoi</b> (GUID). C'est la
    ///   clé d'idempotence de l'envoi.
    /// </summary>
    public const string ChampIdDeLEnvoi = "idDeLEnvoi";

    /// <summary>L'objet du message. Texte libre.</summary>
    public const string ChampSujet = "sujet";

    /// <summary>L'adresse de l'utilisateur ; optionnelle (message marqué comme anonyme).</summary>
    public const string ChampAdresse = "adresse";

    /// <summary>L'adresse à utiliser si l'utilisateur le demande (redirection du courriel envoyé au support).</summary>
    public const string ChampAdresseDeReponse = "adresseDeReponse";

    /// <summary>Le surnom que l'utilisateur utilise dans le jeu ; optionnel.</summary>
    public const string ChampPseudo = "pseudo";

    /// <summary>Le corps du message.</summary>
    public const string ChampMessage = "message";

    /// <summary>La langue de l'interface au moment de l'envoi (diagnostic).</summary>
    public const string ChampLangue = "langue";

    /// <summary>La version du launcher au moment de l'envoi (diagnostic).</summary>
    public const string ChampVersionDuLauncher = "versionDuLauncher";

    /// <summary>Le jeu installé au moment de l'envoi (diagnostic — s'il n'y en a pas, ne pas l'envoyer).</summary>
    public const string ChampVersionDuJeu = "versionDuJeu";

    /// <summary>Le compte au moment de l'envoi (diagnostic) ; absent si l'utilisateur n'a pas coché « utiliser ».</summary>
    public const string ChampIdentifiantDuCompte = "identifiantDuCompte";

    /// <summary>L'UTC où le worker a accepté le message (ISO 8601 <c>...Z</c>).</summary>
    public const string ChampRecueLe = "recueLe";

    /// <summary>Le code du refus renvoyé au launcher.</summary>
    public const string ChampCode = "code";

    // ----- Les codes de refus -----

    public const string CodeDemandeIllisible = "demande_illisible";
    /// <summary>
    /// Sent when the body parses as JSON but is not the expected object, as opposed to
    /// demande_illisible, where parsing itself fails. These strings are the stable identifiers the
    /// launcher matches on, so renaming one breaks the launcher's recognition of that refusal.
    /// </summary>
    public const string CodeEnvoiInvalide = "envoi_invalide";
    public const string CodeAdresseInvalide = "adresse_invalide";
    public const string CodeAdresseDeReponseInvalide = "adresse_de_reponse_invalide";
    /// <summary>
    /// Refuses a reply address that belongs to the publisher's own domains.
    /// </summary>
    public const string CodeAdresseDeReponseDeNosDomaines = "adresse_de_reponse_de_nos_domaines";
    /// <summary>
    /// Refuses a sending where a reply address is required but not given.
    /// </summary>
    public const string CodeAdresseDeReponseRequise = "adresse_de_reponse_requise";
    public const string CodePseudoInvalide = "pseudo_invalide";
    public const string CodeIdentifiantDuCompteInvalide = "identifiant_du_compte_invalide";
    /// <summary>
    /// The three message codes separate too short, too long and too many lines, so the launcher can
    /// tell the user which limit the message hit.
    /// </summary>
    public const string CodeMessageTropCourt = "message_trop_court";
    public const string CodeMessageTropLong = "message_trop_long";
    public const string CodeMessageTropDeLignes = "message_trop_de_lignes";
    public const string CodeTropDeMessages = "trop_de_messages";
    public const string CodeSupportSature = "support_sature";
}
