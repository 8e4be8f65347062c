/*
 * Keeps the session's access token usable: GetAccessTokenAsync hands out the current one, refreshed
 * first when it is missing or within a minute of its expiry; TryRefreshAsync forces a refresh. A refresh
 * swaps the refresh token (the server rotates it) in the session and in the store. A refusal by the
 * server (any 4xx but 408/429, as in SessionResumeService) drops the stored token and empties the
 * session; an outage leaves both as they are. Refreshes run one at a time, since each one uses up the
 * refresh token the next would need.
 */
using Auth;

namespace Launcher.Core;

/// <summary>Rafraîchissement du jeton d'accès de la session.</summary>
public sealed class RefreshService
{
    private static readonly TimeSpan Marge = TimeSpan.FromMinutes(1);

    private readonly AuthService _auth;
    private readonly LastEmailStore _magasin;
    private readonly UserSession _session;
    private readonly Action? _quandLaSessionEstPerdue;
    private readonly SemaphoreSlim _unSeul = new(1, 1);

    public RefreshService(AuthService auth, LastEmailStore magasin, UserSession session, Action? quandLaSessionEstPerdue = null)
    {
        _auth = auth;
        _magasin = magasin;
        _session = session;
        _quandLaSessionEstPerdue = quandLaSessionEstPerdue;
    }

    /// <summary>Le jeton d'accès, rafraîchi s'il va expirer ; <c>null</c> sans session.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_session.AccessToken)
            || _session.AccessTokenExpiresAt is { } echeance && echeance - DateTimeOffset.UtcNow < Marge)
        {
            await TryRefreshAsync(ct).ConfigureAwait(false);
        }

        return string.IsNullOrEmpty(_session.AccessToken) ? null : _session.AccessToken;
    }

    /// <summary>Même travail que <see cref="GetAccessTokenAsync"/>.</summary>
    public Task<string?> GetFreshTokenAsync(CancellationToken ct = default) => GetAccessTokenAsync(ct);

    /// <summary>Échange le jeton de rafraîchissement contre une nouvelle session ; vrai si c'est fait.</summary>
    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        string? avant = _session.RefreshToken;
        await _unSeul.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller refreshed while this one waited: its session is the fresh one.
            if (avant is not null && _session.RefreshToken != avant && !string.IsNullOrEmpty(_session.AccessToken))
            {
                return true;
            }

            string? jeton = _session.RefreshToken;
            if (string.IsNullOrEmpty(jeton) && (!_magasin.TryReadToken(out jeton) || string.IsNullOrEmpty(jeton)))
            {
                return false;
            }

            try
            {
                AuthResponse reponse = await _auth.RefreshAsync(jeton, ct).ConfigureAwait(false);
                _session.StoreTokens(reponse.AccessToken, reponse.RefreshToken, reponse.ExpiresInSeconds, reponse.Email);
                _magasin.TryWriteToken(reponse.RefreshToken);
                return true;
            }
            catch (HttpRequestException erreur) when (SessionResumeService.IsPermanentHttpFailure(erreur))
            {
                _magasin.DeleteToken();
                _session.Clear();
                _quandLaSessionEstPerdue?.Invoke();
                return false;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return false;
            }
        }
        finally
        {
            _unSeul.Release();
        }
    }
}
