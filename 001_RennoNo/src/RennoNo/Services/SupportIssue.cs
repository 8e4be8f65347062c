namespace RennoNo.Services;

/// <summary>
/// Ce qu'un envoi au support a donné : sa nature, le code du refus s'il y en a un, l'heure où le support
/// l'a reçu, et l'attente demandée quand il y a eu trop de messages.
/// </summary>
public sealed record SupportIssue(
    NatureDeLIssue Nature,
    string? Code = null,
    DateTimeOffset? RecueLe = null,
    TimeSpan? Attente = null);
