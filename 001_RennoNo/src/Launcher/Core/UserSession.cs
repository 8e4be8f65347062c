using RennoNo.Services;

namespace Launcher.Core;

/// <summary>Session de l'utilisateur connecté : jetons, identité et rôles lus dans le jeton d'accès.</summary>
public sealed class UserSession
{
    /// <summary>Jeton d'accès de la session.</summary>
    public string? AccessToken { get; private set; }

    /// <summary>Jeton d'actualisation de la session.</summary>
    public string? RefreshToken { get; private set; }

    /// <summary>Identifiant de l'utilisateur, lu dans le jeton d'accès.</summary>
    public Guid UserId { get; private set; }

    /// <summary>Courriel de l'utilisateur, lu dans le jeton d'accès ou fourni à l'enregistrement des jetons.</summary>
    public string? Email { get; private set; }

    /// <summary>Rôles de l'utilisateur, lus dans le jeton d'accès.</summary>
    public IReadOnlyList<string> Roles { get; private set; } = Array.Empty<string>();

    /// <summary>Échéance du jeton d'accès, <c>null</c> si inconnue.</summary>
    public DateTimeOffset? AccessTokenExpiresAt { get; private set; }

    /// <summary>Indique si les deux jetons de la session sont présents.</summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken)
                              && !string.IsNullOrEmpty(RefreshToken);

    /// <summary>Indique si l'utilisateur possède le rôle donné.</summary>
    public bool HasRole(string role) => Roles.Contains(role, StringComparer.Ordinal);

    /// <summary>Enregistre les jetons de la session et en extrait l'identité ; un courriel fourni remplace celui du jeton.</summary>
    public void StoreTokens(string accessToken, string refreshToken, int expiresInSeconds, string? email = null)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
        this.ReadClaims(accessToken);
        if (!string.IsNullOrEmpty(email))
        {
            Email = email;
        }
    }

    /// <summary>Efface la session.</summary>
    public void Clear()
    {
        AccessToken = null;
        RefreshToken = null;
        UserId = Guid.Empty;
        Email = null;
        Roles = Array.Empty<string>();
        AccessTokenExpiresAt = null;
    }

    /// <summary>Lit l'identifiant, le courriel et les rôles dans la charge utile du jeton d'accès, sans en vérifier la signature.</summary>
    private void ReadClaims(string accessToken)
    {
        try
        {
            string[] parts = accessToken.Split('.');
            if (parts.Length < 2)
            {
                return;
            }
            // base64url → base64 (RFC 4648) avant décodage.
            string payloadBase64 = parts[1].Replace('-', '+').Replace('_', '/');
            byte[] payloadBytes = Convert.FromBase64String(payloadBase64.PadRight((payloadBase64.Length + 3) / 4 * 4, '='));
            using System.Text.Json.JsonDocument payloadDocument = System.Text.Json.JsonDocument.Parse(payloadBytes);
            System.Text.Json.JsonElement root = payloadDocument.RootElement;
            if (root.TryGetProperty("sub", out System.Text.Json.JsonElement subElement)
                && Guid.TryParse(subElement.GetString(), out Guid userGuid))
            {
                UserId = userGuid;
            }
            if (root.TryGetProperty("email", out System.Text.Json.JsonElement emailElement))
            {
                Email = emailElement.GetString();
            }
            if (root.TryGetProperty("role", out System.Text.Json.JsonElement roleElement))
            {
                string? role = roleElement.GetString();
                Roles = string.IsNullOrEmpty(role)
                    ? Array.Empty<string>()
                    : role.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
        }
        catch
        {
            // Pas d'identité extraite si le format du jeton n'est pas conforme à l'attendu
            UserId = Guid.Empty;
            Email = null;
            Roles = Array.Empty<string>();
        }
    }
}
