/*
 * Client of the game's sign-in server: accounts, email verification, password reset, sessions
 * (access and refresh tokens), TOTP, account state, data export and deletion, faction and game tickets.
 * Calls that need the session take the access token as a Bearer header. A refused call throws an
 * ApiException carrying the status, the server's {code, detail} and its Retry-After wait; TOTP confirmation and code
 * regeneration answer a refusal with a VerificationResult instead, since their screens show it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Launcher.Core;
using RennoNo.Services;

namespace Auth;

/// <summary>Réponse d'une ouverture de session (connexion ou rafraîchissement).</summary>
public sealed record AuthResponse(
    string AccessToken,
    string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresInSeconds,
    string? Email,
    bool TotpRequired = false,
    int? CodesDeSecoursRestants = null);

/// <summary>Réponse d'une inscription : <c>Status</c> dit où en est le compte.</summary>
public sealed record RegisterResult(string Status);

/// <summary>Début d'un enrôlement TOTP : l'URI otpauth à scanner.</summary>
public sealed record TotpEnrollment(string ProvisioningUri);

/// <summary>Un ticket de lancement du jeu.</summary>
public sealed record GameTicket(string Ticket);

/// <summary>Service d'authentification du launcher auprès du serveur de connexion.</summary>
public sealed partial class AuthService
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _http;

    public AuthService(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<RegisterResult> RegisterAsync(string email, string password, CancellationToken ct = default)
        => await EnvoyerAsync<RegisterResult>(HttpMethod.Post, "auth/register", null, new { email = email.Trim(), password }, ct).ConfigureAwait(false);

    public Task VerifyEmailAsync(string code, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/verify-email", null, new { code }, ct);

    /// <summary>Connexion ; <c>TotpRequired</c> sans jetons quand le compte attend son second facteur.</summary>
    public Task<AuthResponse> LoginAsync(string email, string password, string? totpCode = null, string? recoveryCode = null, CancellationToken ct = default)
        => EnvoyerAsync<AuthResponse>(HttpMethod.Post, "auth/login", null, new { email = email.Trim(), password, totpCode, recoveryCode }, ct);

    public Task<AuthResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => EnvoyerAsync<AuthResponse>(HttpMethod.Post, "auth/refresh", null, new { refreshToken }, ct);

    public Task RevokeAsync(string refreshToken, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/revoke", null, new { refreshToken }, ct);

    public Task RequestPasswordResetAsync(string email, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/password/forgot", null, new { email = email.Trim() }, ct);

    public Task ConfirmPasswordResetAsync(string token, string newPassword, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/password/reset", null, new { token = token.Trim(), newPassword }, ct);

    public Task<TotpEnrollment> EnrollTotpAsync(string accessToken, CancellationToken ct = default)
        => EnvoyerAsync<TotpEnrollment>(HttpMethod.Post, "auth/totp/enroll", accessToken, null, ct);

    public Task<VerificationResult> ConfirmTotpAsync(string accessToken, string code, CancellationToken ct = default)
        => VerifierAsync("auth/totp/confirm", accessToken, code, ct);

    public Task<VerificationResult> RegenererCodesAsync(string accessToken, string code, CancellationToken ct = default)
        => VerifierAsync("auth/totp/recovery-codes", accessToken, code, ct);

    public Task DesactiverTotpAsync(string accessToken, string password, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/totp/disable", accessToken, new { password }, ct);

    public Task<Account> LireEtatDuCompteAsync(string accessToken, CancellationToken ct = default)
        => EnvoyerAsync<Account>(HttpMethod.Get, "auth/account", accessToken, null, ct);

    /// <summary>Les données du compte, telles que le serveur les livre (JSON).</summary>
    public async Task<string> ExporterDonneesAsync(string accessToken, CancellationToken ct = default)
    {
        using HttpResponseMessage reponse = await AppelerAsync(HttpMethod.Get, "auth/account/export", accessToken, null, ct).ConfigureAwait(false);
        return await reponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public Task EffacerLeCompteAsync(string accessToken, string password, CancellationToken ct = default)
        => EnvoyerAsync(HttpMethod.Post, "auth/account/delete", accessToken, new { password }, ct);

    /// <summary>La faction du compte, <c>null</c> s'il n'en a pas choisi.</summary>
    public async Task<FactionDuCompte?> GetFactionAsync(string accessToken, CancellationToken ct = default)
        => (await EnvoyerAsync<Account>(HttpMethod.Get, "auth/faction", accessToken, null, ct).ConfigureAwait(false)).FactionLue;

    /// <summary>Un ticket de jeu ; un 403 (accès au jeu refusé) lève une <see cref="ForbiddenRequestException"/>.</summary>
    public async Task<GameTicket> RequestTicketAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            return await EnvoyerAsync<GameTicket>(HttpMethod.Post, "auth/ticket", accessToken, null, ct).ConfigureAwait(false);
        }
        catch (ApiException refus) when (refus.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new ForbiddenRequestException(refus.Message, refus);
        }
    }

    /// <summary>Un code soumis : les codes de secours rendus, ou le code du refus sur un 400.</summary>
    private async Task<VerificationResult> VerifierAsync(string chemin, string accessToken, string code, CancellationToken ct)
    {
        try
        {
            return await EnvoyerAsync<VerificationResult>(HttpMethod.Post, chemin, accessToken, new { code }, ct).ConfigureAwait(false);
        }
        catch (ApiException refus) when (refus.StatusCode == HttpStatusCode.BadRequest)
        {
            return new VerificationResult(null, refus.Code ?? string.Empty);
        }
    }

    private async Task EnvoyerAsync(HttpMethod methode, string chemin, string? jeton, object? corps, CancellationToken ct)
    {
        using HttpResponseMessage reponse = await AppelerAsync(methode, chemin, jeton, corps, ct).ConfigureAwait(false);
    }

    private async Task<T> EnvoyerAsync<T>(HttpMethod methode, string chemin, string? jeton, object? corps, CancellationToken ct)
    {
        using HttpResponseMessage reponse = await AppelerAsync(methode, chemin, jeton, corps, ct).ConfigureAwait(false);
        return await reponse.Content.ReadFromJsonAsync<T>(Options, ct).ConfigureAwait(false)
            ?? throw new JsonException(chemin);
    }

    /// <summary>Un appel ; un statut d'échec lève une <see cref="ApiException"/> avec le code du serveur.</summary>
    private async Task<HttpResponseMessage> AppelerAsync(HttpMethod methode, string chemin, string? jeton, object? corps, CancellationToken ct)
    {
        using var requete = new HttpRequestMessage(methode, chemin);
        if (jeton is not null)
        {
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
        }
        if (corps is not null)
        {
            requete.Content = JsonContent.Create(corps, options: Options);
        }

        HttpResponseMessage reponse = await _http.SendAsync(requete, ct).ConfigureAwait(false);
        if (reponse.IsSuccessStatusCode)
        {
            return reponse;
        }

        using (reponse)
        {
            RefusDuServeur? refus = null;
            try
            {
                refus = await reponse.Content.ReadFromJsonAsync<RefusDuServeur>(Options, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
                // Un corps qui n'est pas un refus lisible : seul le statut parle.
            }
            throw new ApiException(reponse.StatusCode, refus?.Code, refus?.Detail) { Attente = reponse.Headers.RetryAfter?.Delta };
        }
    }

    private sealed record RefusDuServeur(string? Code, string? Detail);
}
