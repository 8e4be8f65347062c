using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RennoNo.Services;

/// <summary>
/// Vérifie signature RSA SHA256 des manifests launcher/game publiés sur CDN.
/// Launcher verify avec pubkey RSA fetched depuis /.well-known/jwks.json auth service.
///
/// Défense : CDN compromis ne peut pas envoyer manifest + .exe malveillant + SHA256 cohérent
/// (il faudrait aussi la clé privée auth-service, pas exposée sur CDN).
/// </summary>
public sealed class ManifestVerifier
{
    private readonly HttpClient _authHttp;
    private RSA? _cachedPublicKey;
    private DateTimeOffset _cacheExpiresAt = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    public ManifestVerifier(HttpClient authHttp)
    {
        _authHttp = authHttp ?? throw new ArgumentNullException(nameof(authHttp));
    }

    /// <summary>
    /// Vérifie signature du payload. Signature base64 + clé pubkey RSA PKCS1 SHA256.
    /// Retourne true si valide, false sinon.
    /// </summary>
    public async Task<bool> VerifyAsync(byte[] payloadBytes, string signatureBase64, CancellationToken ct = default)
    {
        // Empty input fails fast without fetching the key.
        if (payloadBytes.Length == 0 || string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        RSA? pubKey;
        try
        {
            // Key fetch errors, including cancellation, become a plain false so callers see only
            // valid or invalid.
            pubKey = await GetPublicKeyAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
        if (pubKey is null) return false;

        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch
        {
            return false;
        }

        // PKCS#1 v1.5 with SHA-256 over the exact payload bytes; any byte change in the manifest
        // fails verification.
        return pubKey.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// UTF-8 encoding must match what was signed; a differently encoded string gives different
    /// bytes and fails.
    /// </summary>
    public Task<bool> VerifyAsync(string payload, string signatureBase64, CancellationToken ct = default)
        => VerifyAsync(Encoding.UTF8.GetBytes(payload), signatureBase64, ct);

    private async Task<RSA?> GetPublicKeyAsync(CancellationToken ct)
    {
        // Serializes fetches so concurrent verifications share one key download and never dispose
        // a key another caller is using mid-refresh.
        await _cacheLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A cached key is reused for five minutes; after expiry the JWKS is fetched again.
            if (_cachedPublicKey is not null && DateTimeOffset.UtcNow < _cacheExpiresAt)
                return _cachedPublicKey;

            // Fetch JWKS from auth service
            var jwks = await _authHttp.GetFromJsonAsync<JwksDocument>("/.well-known/jwks.json", ct)
                                       .ConfigureAwait(false);
            if (jwks?.Keys is null || jwks.Keys.Count == 0) return null;

            // Prend la première clé use=sig, sinon la première clé
            var key = jwks.Keys.Find(k => string.Equals(k.Use, "sig", StringComparison.OrdinalIgnoreCase))
                      ?? jwks.Keys[0];

            // Only RSA keys with both modulus and exponent can be imported; any other key type
            // yields no key and thus a failed check.
            if (key.Kty != "RSA" || string.IsNullOrEmpty(key.N) || string.IsNullOrEmpty(key.E))
                return null;

            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Base64UrlDecode(key.N),
                Exponent = Base64UrlDecode(key.E),
            });

            // Cache 5 min
            _cachedPublicKey?.Dispose();
            // The previous key is disposed before replacement; the old instance must not be held
            // by callers after a refresh.
            _cachedPublicKey = rsa;
            _cacheExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
            return _cachedPublicKey;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private static byte[] Base64UrlDecode(string b64u)
    {
        var s = b64u.Replace('-', '+').Replace('_', '/');
        // JWKS values are base64url without padding; length mod 4 of 2 needs two '=', 3 needs one,
        // e.g. "AQAB" needs none.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    private sealed class JwksDocument
    {
        [System.Text.Json.Serialization.JsonPropertyName("keys")]
        public List<JwksKey>? Keys { get; init; }
    }

    private sealed class JwksKey
    {
        [System.Text.Json.Serialization.JsonPropertyName("kty")]
        public string? Kty { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("use")]
        public string? Use { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("n")]
        public string? N { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("e")]
        public string? E { get; init; }
    }
}
