/*
 * Numbers each refusal of the form explicitly, so both sides agree on the same integer for the
 * same reason. The numbers carry the meaning, not the declaration order: AdresseDeReponseInvalide
 * is declared after 5 and 6 yet holds 4, so reordering members is harmless while changing a number
 * breaks the agreement.
 */
namespace Melvato.Shared.Juridique.Support;

/// <summary>
///   Le numérotage des refus du formulaire, identique des deux côtés.
/// </summary>
/// <remarks>
///   Le rang <c>Aucun</c> est une sentinelle qui désigne un envoi valide.
/// </remarks>
public enum RefusDuFormulaire
{
    /// <summary>
    /// Being 0, Aucun is also default(RefusDuFormulaire), so an unset value reads as a valid
    /// sending.
    /// </summary>
    Aucun = 0,

    /// <summary>
    ///   Le corps n'est pas lisible comme JSON.
    /// </summary>
    DemandeIllisible = 1,

    /// <summary>
    ///   Le corps est du JSON mais pas l'objet attendu.
    /// </summary>
    EnvoiInvalide = 2,

    /// <summary>
    ///   L'adresse de l'auteur n'est pas une adresse plausible.
    /// </summary>
    AdresseInvalide = 3,

    /// <summary>
    ///   L'adresse de réponse appartient à nos propres domaines.
    /// </summary>
    AdresseDeReponseDeNosDomaines = 5,

    /// <summary>
    ///   Une adresse de réponse est requise.
    /// </summary>
    AdresseDeReponseRequise = 6,

    /// <summary>
    ///   L'adresse de réponse n'est pas une adresse plausible.
    /// </summary>
    AdresseDeReponseInvalide = 4,

    /// <summary>
    ///   Le surnom n'est pas valide.
    /// </summary>
    PseudoInvalide = 7,

    /// <summary>
    ///   L'identifiant du compte n'est pas valide.
    /// </summary>
    IdentifiantDuCompteInvalide = 8,

    /// <summary>
    ///   Le message est trop court.
    /// </summary>
    MessageTropCourt = 9,

    /// <summary>
    ///   Le message est trop long.
    /// </summary>
    MessageTropLong = 10,
    /// <summary>
    /// The highest number in use, for a message with too many lines.
    /// </summary>
    MessageTropDeLignes = 11
}
