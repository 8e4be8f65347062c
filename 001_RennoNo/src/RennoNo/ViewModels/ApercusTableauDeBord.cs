/*
 * Builds one dashboard view model per game state as fixed sample data. Every sample shares the
 * same versions, address and update size, and differs only in its state, the size it shows and its
 * percentage. The properties are built once, when the class is first used.
 */
using Melvato.Shared.Nouvelles;
using RennoNo.Services;
using Resources;

namespace RennoNo.ViewModels;

/// <summary>
/// Les situations caractéristiques du tableau de bord, livrées au designer : un jeu de données par état
/// du jeu, construit à partir d'un état et d'un <c>DonneesAffichage</c>.
/// </summary>
public static class ApercusTableauDeBord
{
    private const string VersionInstallee = "0.4.12";

    private const string VersionDistante = "0.4.13";

    private const string Adresse = "pilote@studio.example";

    private const string PoidsMaj = "260 Mo";

    /// <summary>
    /// Full game size, shown only by the NonInstalle and AccesRequis samples; every other sample
    /// shows the update size.
    /// </summary>
    private const string PoidsJeu = "24,6 Go";

    /// <summary>
    /// Only Telechargement and Erreur use 45; all other samples pass 0.
    /// </summary>
    private const int PourcentageEnCours = 45;

    private static DashboardViewModel Construire(EtatJeu etat, string taille, int pourcentage) =>
        new(etat, new DonneesAffichage(VersionInstallee, VersionDistante, taille,
            pourcentage, Adresse, PoidsMaj, 2,
            true, StringTable.StringSlot784(), StringTable.StringSlot784(), false,
            StringTable.StringSlot784(), false,
            0d, -1d), StringTable.StringSlot785());

    public static DashboardViewModel NonInstalle { get; } = Construire(EtatJeu.NonInstalle, PoidsJeu, 0);
    public static DashboardViewModel AJour { get; } = Construire(EtatJeu.AJour, PoidsMaj, 0);
    public static DashboardViewModel MajOptionnelle { get; } = Construire(EtatJeu.MajOptionnelle, PoidsMaj, 0);
    public static DashboardViewModel MajObligatoire { get; } = Construire(EtatJeu.MajObligatoire, PoidsMaj, 0);
    public static DashboardViewModel Telechargement { get; } = Construire(EtatJeu.Telechargement, PoidsMaj, PourcentageEnCours);
    /// <summary>
    /// Erreur keeps the same size and percentage as Telechargement.
    /// </summary>
    public static DashboardViewModel Erreur { get; } = Construire(EtatJeu.Erreur, PoidsMaj, PourcentageEnCours);
    public static DashboardViewModel AccesRequis { get; } = Construire(EtatJeu.AccesRequis, PoidsJeu, 0);
    public static DashboardViewModel EnJeu { get; } = Construire(EtatJeu.EnJeu, PoidsMaj, 0);
}
