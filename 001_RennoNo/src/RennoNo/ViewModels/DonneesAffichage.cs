namespace RennoNo.ViewModels;

/// <summary>
/// État d'affichage du launcher poussé aux vues.
/// </summary>
public readonly record struct DonneesAffichage(
    string VersionInstallee,
    string VersionDistante,
    string Taille,
    int Pourcentage,
    string Recu,
    string Total,
    int MinutesDepuisVerification,
    bool JeuInstalle = true,
    string CheminDuJeu = "",
    string PlaceDuDossier = "",
    bool DossierChoisi = false,
    string PhraseDuDossier = "",
    bool DossierIllisible = false,
    double OctetsParSeconde = 0.0,
    double SecondesRestantes = -1);
