/*
 * Rendara screens and three ring states; TableauDeBord and Piste are the defaults.
 */
namespace RennoNo.Effets.Rendara;

public enum EcranDuRendara {
    TableauDeBord,
    Connexion,
    Code,
    Identifiants,
    EnJeu,
}

public enum EtatDeLAnneau {
    Piste,
    Chrono,
    Allume,
}
