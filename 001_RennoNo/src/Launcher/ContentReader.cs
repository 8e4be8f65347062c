/*
 * Hands out HttpClient instances that share one lazily created SocketsHttpHandler and differ only
 * in base address and overall timeout. It also provides capped reads of response bodies and JSON
 * deserialization. A typical flow creates a client, calls DownloadBytesAsync, which checks the
 * status and delegates the body to ReadContentAsync, then passes the returned bytes to
 * DeserializeJson.
 */
using System.Text;
using System.Text.Json;
using Resources;

namespace Launcher;

/// <summary>
/// Clients HTTP partagés du launcher, sur un gestionnaire de connexions commun,
/// avec lecture bornée des corps de réponse et désérialisation JSON.
/// </summary>
public static class ContentReader
{
    /// Timeout du client généraliste.
    public static readonly TimeSpan DelaiParDefaut = TimeSpan.FromSeconds(20);

    /// Timeout du client intermédiaire.
    public static readonly TimeSpan MediumTimeout = TimeSpan.FromSeconds(10);

    /// Timeout du client de repli.
    public static readonly TimeSpan FallbackTimeout = TimeSpan.FromSeconds(8);

    /// Timeout du client court.
    public static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(6);

    /// Timeout du client rapide.
    public static readonly TimeSpan QuickTimeout = TimeSpan.FromSeconds(5);

    /// Timeout de l'établissement de la connexion.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gestionnaire partagé par tous les clients : ConnectTimeout borne
    /// l'établissement de la connexion, les connexions sont renouvelées toutes les 5 minutes.
    /// </summary>
    private static readonly Lazy<SocketsHttpHandler> gestionnaire =
        new Lazy<SocketsHttpHandler>(() => new SocketsHttpHandler { ConnectTimeout = ConnectTimeout, PooledConnectionLifetime = TimeSpan.FromMinutes(5) });

    /// <summary>Options JSON « Web » (noms en camelCase, casse ignorée).</summary>
    private static readonly JsonSerializerOptions options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// Client généraliste : serveur d'authentification.
    public static HttpClient ForAuth()
    {
        // Every factory except ForLauncher uses this same base address string; ForLauncher
        // is the only one with a different address.
        return Creer(StringTable.StringSlot1107(), DelaiParDefaut);
    }

    /// Client à timeout intermédiaire : jeu de clés publiques.
    public static HttpClient ForKeySet()
    {
        return Creer(StringTable.StringSlot1107(), MediumTimeout);
    }

    /// Client de repli, sur la seconde adresse de base : launcher et nouvelles.
    public static HttpClient ForLauncher()
    {
        return Creer(StringTable.StringSlot1108(), FallbackTimeout);
    }

    /// Client à timeout court : rapports.
    public static HttpClient ForReports()
    {
        return Creer(StringTable.StringSlot1107(), ShortTimeout);
    }

    /// Client à timeout rapide : catalogue.
    public static HttpClient ForCatalog()
    {
        return Creer(StringTable.StringSlot1107(), QuickTimeout);
    }

    /// Client sans timeout : installation du jeu.
    public static HttpClient ForInstaller()
    {
        // With an infinite overall timeout, a stalled request ends only through the token passed
        // to each call, or through ConnectTimeout while the connection is being established.
        return Creer(StringTable.StringSlot1107(), Timeout.InfiniteTimeSpan);
    }

    /// <summary>Réglage de l'adresse de base (serveur de remplacement) : prime sur l'adresse cachée.</summary>
    public const string VariableDAdresse = "RENNONO_BASE_ADDRESS";

    private static HttpClient Creer(string adresse, TimeSpan delai)
    {
        string? reglage = Environment.GetEnvironmentVariable(VariableDAdresse);
        if (!string.IsNullOrEmpty(reglage)) adresse = reglage;
        // Because the handler is not disposed with the client, disposing any client leaves the
        // shared handler and its connection pool usable by every other client.
        return new HttpClient(gestionnaire.Value, disposeHandler: false)
        {
            BaseAddress = new Uri(adresse),
            Timeout = delai
        };
    }

    /// <summary>
    /// Téléchargement BORNÉ : un statut d'échec lève une HttpRequestException,
    /// le corps est lu avec le même plafond que <see cref="ReadContentAsync"/>.
    /// </summary>
    public static async Task<byte[]> DownloadBytesAsync(HttpClient client, string chemin, int plafondOctets, CancellationToken jeton)
    {
        ArgumentNullException.ThrowIfNull(client);

        using HttpResponseMessage reponse = await client.GetAsync(chemin, HttpCompletionOption.ResponseHeadersRead, jeton).ConfigureAwait(continueOnCapturedContext: false);
        // Un statut refusé ne livre jamais son corps à la lecture.
        if (!reponse.IsSuccessStatusCode)
        {
            // The status code goes into both the message and the StatusCode property, so callers
            // can branch on a value such as 404 without parsing text.
            throw new HttpRequestException($"{StringTable.GetString3933()}{(int)reponse.StatusCode}", null, reponse.StatusCode);
        }

        // ResponseHeadersRead leaves the body unread at this point, so ReadContentAsync streams it
        // under the cap instead of HttpClient buffering it first.
        return await ReadContentAsync(reponse.Content, chemin, plafondOctets, jeton).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Lecture BORNÉE du corps : refus AVANT la lecture si la longueur annoncée
    /// dépasse le plafond, et PENDANT la lecture dès que la longueur réelle le dépasse.
    /// </summary>
    public static async Task<byte[]> ReadContentAsync(HttpContent contenu, string contexte, int plafondOctets, CancellationToken jeton)
    {
        ArgumentNullException.ThrowIfNull(contenu);
        // When there is no Content-Length header, the lifted comparison with null is false, and
        // the streaming check below is the only guard.
        if (contenu.Headers.ContentLength > plafondOctets)
        {
            throw new InvalidDataException(
                $"{contexte}{StringTable.StringSlot937()}{contenu.Headers.ContentLength}{StringTable.CachedString3929()}{plafondOctets}{StringTable.CachedString3930()}");
        }

        await using Stream flux = await contenu.ReadAsStreamAsync(jeton).ConfigureAwait(continueOnCapturedContext: false);
        // Lecture progressive : le plafond mord avant toute lecture intégrale.
        using MemoryStream accumulation = new MemoryStream();
        // Reads use 16 KiB chunks, so up to the cap plus 16,384 bytes may be held before a
        // refusal.
        byte[] bloc = new byte[16384];
        int lus;
        while ((lus = await flux.ReadAsync(bloc, jeton).ConfigureAwait(continueOnCapturedContext: false)) > 0)
        {
            await accumulation.WriteAsync(bloc.AsMemory(0, lus), jeton).ConfigureAwait(continueOnCapturedContext: false);
            // A body exactly at the cap is accepted. With a cap of 1000, a 1001-byte body is
            // refused after the chunk that crosses the cap.
            if (accumulation.Length > plafondOctets)
            {
                throw new InvalidDataException(
                    $"{contexte}{StringTable.CachedString3931()}{plafondOctets}{StringTable.GetString3932()}");
            }
        }

        return accumulation.ToArray();
    }

    /// <summary>Nom des appelants pour <see cref="DownloadBytesAsync"/>.</summary>
    public static Task<byte[]> LireBorneeAsync(HttpClient client, string chemin, int plafondOctets, CancellationToken jeton)
        => DownloadBytesAsync(client, chemin, plafondOctets, jeton);

    /// <summary>Nom des appelants pour <see cref="ReadContentAsync"/>.</summary>
    public static Task<byte[]> LireSansDepasserAsync(HttpContent contenu, string contexte, int plafondOctets, CancellationToken jeton)
        => ReadContentAsync(contenu, contexte, plafondOctets, jeton);

    /// <summary>Nom des appelants pour <see cref="DeserializeJson{T}"/>.</summary>
    public static T? Lire<T>(byte[] octets) => DeserializeJson<T>(octets);

    /// <summary>
    /// Désérialisation JSON : retire le BOM UTF-8 s'il existe, puis lit le document
    /// avec les options « Web ».
    /// </summary>
    public static T? DeserializeJson<T>(byte[] octets)
    {
        ArgumentNullException.ThrowIfNull(octets);
        ReadOnlySpan<byte> readOnlySpan = octets;
        // The span-based deserializer is handed raw bytes, so the UTF-8 byte-order mark is removed
        // here first.
        if (readOnlySpan.StartsWith(Encoding.UTF8.Preamble))
        {
            readOnlySpan = readOnlySpan.Slice(Encoding.UTF8.Preamble.Length);
        }
        // A JSON null literal yields default(T), which is why the return type is nullable;
        // malformed input throws JsonException.
        return JsonSerializer.Deserialize<T>(readOnlySpan, options);
    }
}
