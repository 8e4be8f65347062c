/*
 * Music actions and music event kinds, each defaulting to its first member.
 */
namespace RennoNo.Musique;

public enum CeQueFaitLaMusique {
    Rien,
    Jouer,
    SeTaire,
    SEteindre,
}

public enum GenreDEvenementDeLaMusique {
    MorceauCommence,
    Enchainement,
    MorceauEcarte,
    Silence,
    Eteinte,
    Epuisee,
}
