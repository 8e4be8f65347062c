/*
 * Screen places, session lines and reopened columns for Rendara views.
 */
namespace RennoNo.Views.Rendara;

public enum ColonneRouverte {
    Aucune,
    Gauche,
    Droite,
}

public enum LigneDeLaSession {
    Aucune,
    LeMessageDeLEcran,
    NonConnecte,
    Connecte,
}

/// <summary>
/// Inconnu is last (7), so the zero default is Demarrage, not Inconnu.
/// </summary>
public enum PlaceDeLEcran {
    Demarrage,
    Connexion,
    AvantLaConnexion,
    AvantLaSession,
    AccordDeTest,
    TableauDeBord,
    Connecte,
    Inconnu,
}
