/*
 * Form fields and steps, support entry points, fallback reasons and status kinds for the view
 * models.
 */
namespace RennoNo.ViewModels;

public enum ChampDeLaFiche {
    Adresse,
    Reponse,
    Pseudo,
    Identifiant,
    Sujet,
    Message,
}

public enum EtapeDeLaFiche {
    Verification,
    Saisie,
    Envoi,
    Recue,
    Repli,
}

public enum PorteDuSupport {
    TableauDeBord,
    Connexion,
}

/// <summary>
/// Values start at 0 with Ferme, unlike the same names in EtatDuSupport.
/// </summary>
public enum RaisonDuRepli {
    Ferme,
    Sature,
    Injoignable,
    TropDeMessages,
    PasParti,
    Autre,
}

public enum StatusKind {
    Info,
    Success,
    Warning,
    Error,
}
