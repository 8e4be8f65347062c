using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>
/// Une racine du jeu : le dossier qui porte le dossier du jeu, son dossier d'extraction et
/// l'ancienne version gardée le temps d'un échange.
/// </summary>
/// <param name="Chemin">Le dossier racine, absolu.</param>
/// <param name="Sorte">Racine par défaut ou choisie par le joueur.</param>
public sealed record GameRoot(string Chemin, SorteDeRacine Sorte)
{
    /// <summary>Le dossier du jeu installé.</summary>
    public string Jeu => Path.Combine(Chemin, StringTable.NomDuDossierDuJeu());

    /// <summary>Le dossier où l'archive est extraite avant l'échange.</summary>
    public string Extraction => Path.Combine(Chemin, StringTable.NomDuDossierDExtraction());

    /// <summary>L'ancienne version du jeu, gardée pendant l'échange.</summary>
    public string Ancienne => Path.Combine(Chemin, StringTable.NomDuDossierDuJeu() + ".old");
}
