namespace Launcher.Core;

/// <summary>
/// Compteurs de lecture de la musique.
/// </summary>
public sealed record PlaybackReport(
    int Morceaux,
    int Enchainements,
    double SecondesRendues,
    double LectureLaPlusLente,
    double MillisecondesParSeconde);
