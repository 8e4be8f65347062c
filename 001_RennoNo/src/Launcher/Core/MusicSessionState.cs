namespace Launcher.Core;

/// <summary>
/// Etat des drapeaux envoyes au moteur natif.
/// </summary>
public sealed record MusicSessionState(
    bool Presente,
    bool Indisponible,
    bool Ouverte,
    bool PreferenceActive,
    bool EteinteParLeJeu,
    bool FenetreEnRetrait,
    bool Plongee = false,
    bool SonsDeLInterface = false,
    bool SonsIndisponibles = false);
