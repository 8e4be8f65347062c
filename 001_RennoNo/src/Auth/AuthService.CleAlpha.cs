using RennoNo.Services;

namespace Auth;

/// <summary>L'activation d'une clé alpha (appel du tableau de bord).</summary>
public sealed partial class AuthService
{
    /// <summary>Soumet une clé alpha pour le compte ; le serveur rend l'issue.</summary>
    public Task<KeyResult> ActiverUneCleAsync(string accessToken, string cle, CancellationToken ct = default)
        => EnvoyerAsync<KeyResult>(HttpMethod.Post, "auth/alpha-key", accessToken, new { cle }, ct);
}
