using RennoNo.Musique;

namespace Launcher.Core;

/// <summary>
/// Regles de decision de la musique de fond.
/// </summary>
public static class MusicPolicy
{
    /// <summary>
    /// Rend l'action a appliquer a la musique selon l'etat courant.
    /// </summary>
    public static CeQueFaitLaMusique DecideMusicAction(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);

        if (!donnees.Presente || donnees.Indisponible || !donnees.Ouverte)
            return CeQueFaitLaMusique.Rien;
        if (donnees.EteinteParLeJeu)
            return CeQueFaitLaMusique.SEteindre;
        if (donnees.PreferenceActive && !donnees.FenetreEnRetrait && !donnees.Plongee)
            return CeQueFaitLaMusique.Jouer;
        return CeQueFaitLaMusique.SeTaire;
    }

    /// <summary>
    /// Vrai si la musique ou les sons d'interface sont presents.
    /// </summary>
    public static bool IsAudible(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);
        return donnees.Presente || donnees.SonsDeLInterface;
    }

    /// <summary>
    /// Vrai si la musique ou les sons d'interface sont presents et disponibles.
    /// </summary>
    public static bool IsMusicAudible(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);
        return donnees.Presente && !donnees.Indisponible || donnees.SonsDeLInterface && !donnees.SonsIndisponibles;
    }

    /// <summary>
    /// Vrai si les sons d'interface sont disponibles et que rien ne les fait taire.
    /// </summary>
    public static bool IsInterfaceMusicActive(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);
        return donnees.SonsDeLInterface
            && !donnees.SonsIndisponibles
            && donnees.Ouverte
            && donnees.PreferenceActive
            && !donnees.EteinteParLeJeu
            && !donnees.FenetreEnRetrait
            && !donnees.Plongee;
    }

    /// <summary>
    /// Vrai si un son est disponible, la preference active et le jeu ne l'a pas eteint.
    /// </summary>
    public static bool CanResumeMusic(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);
        return IsMusicAudible(donnees) && donnees.PreferenceActive && !donnees.EteinteParLeJeu;
    }

    /// <summary>
    /// Inverse la preference musicale; l'etat reste inchange si aucun son n'est disponible.
    /// </summary>
    public static MusicSessionState ToggleMusicPreference(MusicSessionState donnees)
    {
        ArgumentNullException.ThrowIfNull(donnees);
        if (!IsMusicAudible(donnees))
            return donnees;

        if (!CanResumeMusic(donnees))
        {
            return donnees with
            {
                PreferenceActive = true,
                EteinteParLeJeu = false
            };
        }

        return donnees with { PreferenceActive = false };
    }
}
