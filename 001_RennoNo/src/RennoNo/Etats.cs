/*
 * Game states, player ranks and status tones, each defaulting to its first member.
 */
namespace RennoNo;

public enum EtatJeu {
    NonInstalle,
    AJour,
    MajOptionnelle,
    MajObligatoire,
    Telechargement,
    Erreur,
    AccesRequis,
    EnJeu,
    DossierIntrouvable,
    Extraction,
    Verification,
    LancementEnCours,
}

/// <summary>
/// Ranks run 0 to 4 in declared order, so numeric comparisons follow it.
/// </summary>
public enum RangJoueur {
    Pilote,
    AlphaTesteur,
    Dev,
    Admin,
    SuperAdmin,
}

public enum TonStatut {
    Neutre,
    Succes,
    Avertissement,
    Erreur,
}
