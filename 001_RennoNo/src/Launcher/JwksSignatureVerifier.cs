/*
 * Checks a payload against an RSA SHA-256 PKCS#1 v1.5 signature, using a public key taken from a
 * JSON key set downloaded from the server. VerifyAsync gets the key through GetPublicKeyAsync,
 * which turns load failures into WrappedErrorException. LoadPublicKeyAsync works under a one-slot
 * semaphore, returns the cached key until it expires, and otherwise downloads, picks and imports a
 * key. The download is bounded by the HTTP client's timeout. Dispose releases the semaphore, the
 * cached key and the keys it replaced, so it must not run while a verification is in progress.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Auth;
using Resources;

namespace Launcher;

/// <summary>Vérifie une signature RS256/PKCS#1 v1.5 (Base64 standard) contre la clé
/// publique publiée par le serveur. Le jeu de clés est téléchargé puis gardé en cache
/// cinq minutes.</summary>
public sealed class JwksSignatureVerifier : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the current key until _expiration passes. Only LoadPublicKeyAsync reads or replaces
    /// it, and only while holding _verrou.
    /// </summary>
    private RSA? _cle;
    /// <summary>
    /// Passed to the download helper as its buffer size.
    /// </summary>
    public const int BufferSize = 65536;
    private readonly SemaphoreSlim _verrou = new(1, 1);
    private readonly List<RSA> _anciennesCles = new();
    private DateTimeOffset _expiration = DateTimeOffset.MinValue;

    public JwksSignatureVerifier(HttpClient authHttp)
    {
        _http = authHttp ?? throw new ArgumentNullException(nameof(authHttp));
    }

    /// <summary>
    /// Only the download timeout runs on this clock. Cache expiry reads DateTimeOffset.UtcNow.
    /// </summary>
    public TimeProvider Horloge { get; init; } = TimeProvider.System;

    public void Dispose()
    {
        _verrou.Dispose();
        _cle?.Dispose();
        _cle = null;
        foreach (var ancienne in _anciennesCles) ancienne.Dispose();
        _anciennesCles.Clear();
    }

    public async Task<bool> VerifyAsync(byte[] payload, string signatureBase64, CancellationToken ct = default)
    {
        // Empty payloads and blank signatures return false without any network access.
        if (payload.Length == 0 || string.IsNullOrWhiteSpace(signatureBase64)) return false;
        var publicKey = await GetPublicKeyAsync(ct).ConfigureAwait(false);
        byte[] signature;
        // Surrounding whitespace is trimmed, and malformed Base64 returns false instead of
        // throwing.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch { return false; }
        return publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public Task<bool> VerifyAsync(string payload, string signatureBase64, CancellationToken ct = default)
        => VerifyAsync(Encoding.UTF8.GetBytes(payload), signatureBase64, ct);

    /// <summary>
    /// Checks a signature envelope {"signatures":[{"kid","alg","sig"}]} over the payload: true as
    /// soon as one RS256 signature verifies. A malformed envelope, or one without an RS256
    /// signature, returns false without any network access.
    /// </summary>
    public async Task<bool> VerifyEnvelopeAsync(byte[] payload, string envelope, CancellationToken ct = default)
    {
        EnvelopeDocument? document;
        try { document = System.Text.Json.JsonSerializer.Deserialize<EnvelopeDocument>(envelope); }
        catch (System.Text.Json.JsonException) { return false; }

        foreach (var signature in document?.Signatures ?? [])
        {
            if (string.Equals(signature?.Algorithm, "RS256", StringComparison.Ordinal)
                && await VerifyAsync(payload, signature.Signature ?? string.Empty, ct).ConfigureAwait(false))
            {
                return true;
            }
        }
        return false;
    }

    private async Task<RSA> GetPublicKeyAsync(CancellationToken ct)
    {
        RSA? publicKey;
        try
        {
            // Cancellation by the caller passes through unchanged. Any other failure, including a
            // download timeout, is wrapped. A null result means the key set had no usable key, so
            // it throws a different message rather than returning false.
            publicKey = await LoadPublicKeyAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new WrappedErrorException(StringTable.GetString4051(), ex);
        }
        return publicKey ?? throw new WrappedErrorException(StringTable.GetString4052());
    }

    private async Task<RSA?> LoadPublicKeyAsync(CancellationToken ct)
    {
        // Serialising here lets concurrent callers after an expiry share one download instead of
        // each fetching the key set.
        await _verrou.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cle != null && DateTimeOffset.UtcNow < _expiration) return _cle;
            var jeu = ContentReader.DeserializeJson<KeySetDocument>(await DownloadKeySetAsync(ct).ConfigureAwait(false));
            if (jeu?.Keys == null || jeu.Keys.Count == 0) return null;
            // Prefers the key whose use matches the expected value and falls back to the first key
            // in the set.
            var jwk = jeu.Keys.Find(k => string.Equals(k.Use, StringTable.GetString1714(), StringComparison.OrdinalIgnoreCase))
                      ?? jeu.Keys[0];
            // The chosen key is rejected, without trying others, when its type differs or its
            // modulus or exponent is missing.
            if (jwk.KeyType != StringTable.StringSlot1091() || string.IsNullOrEmpty(jwk.Modulus)
                                                             || string.IsNullOrEmpty(jwk.Exponent))
                return null;
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = DecodeBase64Url(jwk.Modulus),
                Exponent = DecodeBase64Url(jwk.Exponent),
            });
            // The previous key may still be in use by another caller, so it is kept until Dispose.
            if (_cle != null) _anciennesCles.Add(_cle);
            _cle = rsa;
            // A null return earlier leaves the expiry unchanged, so the next call downloads again.
            _expiration = DateTimeOffset.UtcNow.AddMinutes(5);
            return _cle;
        }
        finally
        {
            _verrou.Release();
        }
    }

    private async Task<byte[]> DownloadKeySetAsync(CancellationToken ct)
    {
        using var delai = new CancellationTokenSource(_http.Timeout, Horloge);
        // The timeout and the caller's token are linked, so either one aborts the download.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(delai.Token, ct);
        try
        {
            return await ContentReader.DownloadBytesAsync(_http, StringTable.GetString4053(), BufferSize, link.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (delai.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller did not cancel. Seconds are
            // rounded, so a 2.6 s timeout is reported as 3.
            throw new TimeoutException(
                $"{StringTable.GetString4054()}{(long)Math.Round(_http.Timeout.TotalSeconds)}{StringTable.CachedString3913()}",
                ex);
        }
    }

    private static byte[] DecodeBase64Url(string value)
    {
        // Converts the URL-safe alphabet to standard Base64 before padding it.
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // The remainder picks the suffix: a 6-character value has remainder 2. Remainder 0 needs
        // no suffix, and remainder 1 reaches Convert unchanged, which throws FormatException.
        switch (base64.Length % 4)
        {
            case 2:
                base64 += StringTable.StringSlot1069();
                break;
            case 3:
                base64 += StringTable.StringSlot1070();
                break;
        }
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Matches the JSON key set layout, where the keys sit in a "keys" array.
    /// </summary>
    private sealed class KeySetDocument
    {
        [JsonPropertyName("keys")]
        public List<JsonWebKey>? Keys { get; init; }
    }

    private sealed class EnvelopeDocument
    {
        [JsonPropertyName("signatures")]
        public List<EnvelopeSignature?>? Signatures { get; init; }
    }

    private sealed class EnvelopeSignature
    {
        [JsonPropertyName("alg")]
        public string? Algorithm { get; init; }

        [JsonPropertyName("sig")]
        public string? Signature { get; init; }
    }

    /// <summary>
    /// Only the members this class reads are mapped, and other JSON fields are ignored.
    /// </summary>
    private sealed class JsonWebKey
    {
        [JsonPropertyName("kty")]
        public string? KeyType { get; init; }

        [JsonPropertyName("use")]
        public string? Use { get; init; }

        [JsonPropertyName("n")]
        public string? Modulus { get; init; }

        [JsonPropertyName("e")]
        public string? Exponent { get; init; }
    }
}
