/*
 * Defines the states, phases and flag sets used by window and scene effects, plus IEffetVivant for
 * effects driven by time. Flags enums combine with bitwise OR, and each enum's first member is its
 * zero default.
 */
using System;

namespace RennoNo.Effets;

public enum CoteDUneCarte {
    Aucune,
    Gauche,
    Droite,
}

public enum DecisionDeLaFermeture {
    FermerMaintenant,
    Retenir,
}

public enum EffetDeLaFenetre {
    Aucun,
    Ouverture,
    Fermeture,
    Plongee,
    Retour,
    Dissipation,
    PlongeonDeLaConnexion,
    SortieDuTrou,
    Minimisation,
    Restauration,
}

public enum EtatDeLaScene {
    Presente,
    Plongee,
    DansLeJeu,
}

public enum GabaritDuMot {
    Commande,
    Connexion,
    Progression,
}

[Flags]
public enum GestesDuSommeil {
    None = 0,
    Alleger = 1,
    Endormir = 2,
    Reveiller = 4,
}

/// <summary>
/// Every timed member takes the current time as a double, so one clock reading can feed
/// ImagesParSeconde, ProchaineImage and Battre; Figer takes none.
/// </summary>
public interface IEffetVivant {
    int ImagesParSeconde(double maintenant);
    double ProchaineImage(double maintenant);
    void Battre(double maintenant);
    void Figer();
}

public enum MouvementDUneColonne {
    Aucun,
    Apparait,
    Change,
    Disparait,
    Retaille,
    SeRetire,
    CedeSaPlace,
    Repli,
    RepliRetour,
}

public enum PhaseDeLOuverture {
    Aucune,
    Noire,
    Jouee,
}

/// <summary>
/// Each reason is its own bit, so several can hold at once: Reduite with Cachee is 3, and None (0)
/// means no reason is set.
/// </summary>
[Flags]
public enum RaisonsDuGel {
    None = 0,
    Reduite = 1,
    Cachee = 2,
    Inactive = 4,
    MouvementReduit = 8,
    ModaleOuverte = 16,
}

[Flags]
public enum RegimeDuTitre {
    None = 0,
    JouerSurvole = 1,
    JouerPresse = 2,
    Telechargement = 4,
    Erreur = 8,
}

public enum RetraitDUnCote {
    Aucun,
    Commence,
    Revient,
}

public enum SensDuVolet {
    Gauche,
    Droite,
    Haut,
    Bas,
}
