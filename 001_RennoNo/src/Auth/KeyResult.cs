using RennoNo.Services;

namespace Auth;

/// <summary>L'issue de l'activation d'une clé alpha.</summary>
public sealed record KeyResult(ResultatCleAlpha Resultat);
