/*
 * Keeps the current login's tokens in memory and reads the user id, email and roles from the
 * access token's payload. Set stores both tokens, turns the lifetime in seconds into an expiry
 * time, then decodes the claims. Clear puts every field back to its logged-out value.
 */
using System.Text.Json;

namespace RennoNo.Services;

/// <summary>
/// Holds the current authenticated session. Also parses the JWT claims locally
/// so the UI can show email + roles without asking the server.
/// </summary>
public sealed class SessionState
{
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public Guid UserId { get; private set; }
    public string? Email { get; private set; }
    public IReadOnlyList<string> Roles { get; private set; } = Array.Empty<string>();
    public DateTimeOffset? AccessTokenExpiresAt { get; private set; }

    /// <summary>
    /// Both tokens must be present; whether the access token has expired is not checked here.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);

    public bool HasRole(string role) => Roles.Contains(role, StringComparer.Ordinal);

    public void Set(string accessToken, string refreshToken, int expiresInSeconds)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        // Expiry counts from when the token is stored, so 3600 means one hour after this call, in
        // UTC.
        AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
        ParseJwt(accessToken);
    }

    public void Clear()
    {
        AccessToken = null;
        RefreshToken = null;
        UserId = Guid.Empty;
        Email = null;
        Roles = Array.Empty<string>();
        AccessTokenExpiresAt = null;
    }

    private void ParseJwt(string accessToken)
    {
        try
        {
            var parts = accessToken.Split('.');
            if (parts.Length < 2) return;
            // The payload is base64url, so '-' and '_' are mapped back and '=' is added up to a
            // multiple of four before Convert.FromBase64String; a 22-character payload gets two
            // '='.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            var pad = payload.Length % 4;
            if (pad > 0) payload = payload.PadRight(payload.Length + (4 - pad), '=');
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;

            // The id is taken only when "sub" holds a string that parses as a Guid; otherwise
            // UserId keeps its previous value.
            if (root.TryGetProperty("sub", out var sub) && Guid.TryParse(sub.GetString(), out var uid))
                UserId = uid;
            if (root.TryGetProperty("email", out var em)) Email = em.GetString();
            if (root.TryGetProperty("roles", out var rl))
            {
                // Roles come as one space-separated string, so "admin  user" yields two roles; a
                // null or empty value yields an empty list, and a missing "roles" leaves the list
                // unchanged.
                var roleStr = rl.GetString();
                Roles = string.IsNullOrEmpty(roleStr)
                    ? Array.Empty<string>()
                    : roleStr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
        }
        catch
        {
            // Swallow – UI just won't show user info.
        }
    }
}
