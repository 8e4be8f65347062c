using RennoNo.Musique;

namespace Launcher.Core;

/// <summary>
/// Evenement de lecture de la musique.
/// </summary>
public sealed record MusicEvent(
    GenreDEvenementDeLaMusique Genre,
    TrackRef? Morceau,
    Exception? Erreur,
    long Position);
