/*
 * Builds a fixed set of RSA verification keys from a JSON key document. The document is either the
 * embedded resource, read on first access through DuLauncher, or bytes passed to ParseJson.
 * Parsing runs ParseJson, then LireRacine, then LireCle for each entry. Any failure short-circuits
 * to Refus, which returns an Illisible ring with no keys and a reason instead of throwing. An
 * empty key array returns the shared EnTransition instance; otherwise every key must pass and the
 * ring is Epingle. Callers look up a key with FindKey and turn it into an RSA object with
 * CreateRsa, which the caller then owns and disposes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RennoNo.Services;
using Resources;

namespace Auth;

/// <summary>
/// Jeu de clés publiques RSA de confiance du launcher, indexées par « kid ».
///
/// Source : la ressource embarquée, lue au premier besoin, ou les octets déjà
/// récupérés d'un document JSON de clés.
///
/// Vérification « à fermeture » : document illisible ou démesuré, schéma
/// inconnu, clé hors famille ou algorithme attendus, modulus hors bornes,
/// exposant inattendu, empreinte en désaccord, clés dupliquées ou en
/// surnombre → jeu Illisible sans aucune clé. Une liste vide donne l'état
/// Transition.
///
/// Type pur : aucune dépendance à la plateforme.
/// </summary>
public sealed class KeyRing
{
    /// <summary>Version du schéma de clés attendue.</summary>
    public const int FormatVersion = 1;

    /// <summary>Nom de la ressource embarquée du jeu de clés.</summary>
    public const string KeySetResourceName = "RennoNo.Securite.cles-de-mise-a-jour.json";

    /// <summary>Algorithme de signature des clés.</summary>
    public const string Algorithm = "RS256";

    /// <summary>
    /// Bornes des tailles de modulus acceptées pour une clé, en bits ; la borne
    /// haute sert aussi de taille du tampon de lecture de la ressource embarquée.
    /// </summary>
    public const int MinModulusBits = 2048;
    /// <summary>
    /// ReadBufferSize also serves as the upper modulus bound in LireCle, so a modulus must decode
    /// to 2048 to 4096 bits, that is 256 to 512 bytes.
    /// </summary>
    public const int ReadBufferSize = 4096;

    /// <summary>Exposant public RSA F4 (65537) en base64url.</summary>
    public const string DefaultExponent = "AQAB";

    /// <summary>Nombre maxi de clés dans un jeu.</summary>
    public const int MaxKeyCount = 16;

    /// <summary>Plafond de la taille brute du document de clés : 64 Kio.</summary>
    public const int MaxKeySetBytes = 64 * 1024;

    /// <summary>
    /// Lazy in its default thread-safe mode runs Initialiser at most once, so every DuLauncher read
    /// returns the same ring, even when that ring is Illisible.
    /// </summary>
    private static readonly Lazy<KeyRing> duLauncher = new(Initialiser);

    /// <summary>Clés du jeu, indexées par « kid » (comparaison ordinale).</summary>
    private readonly Dictionary<string, PublicKey> clesParKid;

    private readonly EtatDesCles etat;
    private readonly IReadOnlyList<PublicKey> cles;
    private readonly string? motif;

    /// <summary>
    /// LireRacine rejects duplicate kids, so for rings it builds the indexer never overwrites a
    /// key. Refus and EnTransition pass an empty array, which leaves the index empty so that
    /// FindKey returns null for every kid.
    /// </summary>
    private KeyRing(EtatDesCles etat, IReadOnlyList<PublicKey> cles, string? motif)
    {
        this.etat = etat;
        this.cles = cles;
        this.motif = motif;
        clesParKid = new Dictionary<string, PublicKey>(StringComparer.Ordinal);
        foreach (PublicKey cle in cles)
        {
            clesParKid[cle.Kid] = cle;
        }
    }

    /// <summary>
    /// Jeu embarqué du launcher, lu une seule fois au premier besoin.
    /// </summary>
    public static KeyRing DuLauncher => duLauncher.Value;

    public EtatDesCles Etat => etat;

    public IReadOnlyList<PublicKey> Cles => cles;

    /// <summary>Motif du refus quand le jeu est illisible — null sinon.</summary>
    public string? Motif => motif;

    /// <summary>
    /// État en TRANSITION : liste de clés vide, aucune signature ne peut être vérifiée.
    /// </summary>
    public static KeyRing EnTransition { get; } = new(EtatDesCles.Transition, Array.Empty<PublicKey>(), null);

    /// <summary>Clé du kid donné, null si inconnue du jeu.</summary>
    public PublicKey? FindKey(string kid)
    {
        // The lookup is ordinal, so kids that differ only in case are different keys. A null kid
        // makes the dictionary throw ArgumentNullException.
        return clesParKid.TryGetValue(kid, out PublicKey? cle) ? cle : null;
    }

    /// <summary>
    /// Lecture PURE (synchrone, aucun I/O) des octets déjà récupérés d'un
    /// document de clés. Toute anomalie aboutit à un jeu Illisible sans exception.
    /// </summary>
    public static KeyRing ParseJson(ReadOnlySpan<byte> octets)
    {
        // La limite est vérifiée AVANT l'analyse.
        if (octets.Length == 0 || octets.Length > MaxKeySetBytes)
        {
            // The bounds are inclusive of the cap: a document of exactly 65,536 bytes goes on to
            // parsing, while 65,537 bytes or an empty span is refused here.
            return Refus(
                $"{StringTable.StringSlot1059()}{octets.Length}{StringTable.StringSlot1060()}{MaxKeySetBytes}");
        }

        try
        {
            // BOM UTF-8 éventuel retiré avant l'analyse.
            ReadOnlySpan<byte> span = octets;
            // The reader is given raw bytes and does not skip the mark itself, so the mark must be
            // removed first.
            if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            {
                span = span[3..];
            }

            // Nesting deeper than four levels makes the reader throw JsonException, which is
            // caught below and turned into a refusal.
            Utf8JsonReader lecteur = new(span, new JsonReaderOptions
            {
                MaxDepth = 4
            });
            using JsonDocument document = JsonDocument.ParseValue(ref lecteur);
            // The document is disposed when this method returns, so LireRacine must copy out every
            // string it keeps; it does so through GetString.
            return LireRacine(document.RootElement);
        }
        catch (JsonException exception)
        {
            // JsonException covers malformed syntax and too-deep nesting; its message is embedded
            // in the refusal reason.
            return Refus(
                StringTable.StringSlot1061() + exception.Message + StringTable.StringSlot877());
        }
        catch (InvalidOperationException exception)
        {
            // JsonElement accessors throw InvalidOperationException on an element of the wrong
            // kind. Catching it here means bad content yields a refusal rather than an exception
            // to the caller.
            return Refus(
                StringTable.StringSlot1062() + exception.Message + StringTable.StringSlot877());
        }
    }

    /// <summary>
    /// Empreinte SHA-256 d'une clé, calculée sur son exposant et son modulus
    /// (textes base64url), rendue en base64url sans remplissage.
    /// </summary>
    public static string ComputeFingerprint(string modulus, string exposant)
    {
        ArgumentNullException.ThrowIfNull(modulus);
        ArgumentNullException.ThrowIfNull(exposant);
        // The hash covers the published base64url texts, not the decoded bytes. Because
        // FromBase64Url accepts only one canonical text per value and LireCle rejects leading zero
        // bytes, each accepted key has exactly one fingerprint.
        byte[] entree = Encoding.UTF8.GetBytes(
            StringTable.StringSlot1065() + exposant + StringTable.StringSlot1066() + modulus + StringTable.StringSlot1067());
        return ToBase64Url(SHA256.HashData(entree));
    }

    /// <summary>base64url (RFC 4648 §5) SANS remplissage.</summary>
    public static string ToBase64Url(ReadOnlySpan<byte> octets)
    {
        // Example: bytes FB FF encode to "+/8=" in standard base64 and come out as "-_8".
        return Convert.ToBase64String(octets, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Décodage base64url STRICT : null si le texte est vide, porte du remplissage,
    /// utilise l'alphabet standard, a une longueur invalide ou ne se réencode pas
    /// à l'identique.
    /// </summary>
    public static byte[]? FromBase64Url(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);
        // Padding and standard-alphabet characters are refused rather than translated, so only one
        // textual form of a value can pass.
        if (texte.Length == 0 || texte.Contains('=', StringComparison.Ordinal) || texte.Contains('+', StringComparison.Ordinal) || texte.Contains('/', StringComparison.Ordinal))
        {
            return null;
        }

        string transforme = texte.Replace('-', '+').Replace('_', '/');
        byte[] octets;
        // A length of 4k+1 can never be valid, because a single leftover character carries only 6
        // bits. Lengths 4k+2 and 4k+3 get the padding that Convert.FromBase64String requires.
        switch (transforme.Length % 4)
        {
            case 0:
                break;
            case 2:
                transforme += StringTable.StringSlot1069();
                break;
            case 3:
                transforme += StringTable.StringSlot1070();
                break;
            default:
                return null;
        }

        try
        {
            octets = Convert.FromBase64String(transforme);
        }
        catch (FormatException)
        {
            return null;
        }

        // Re-encoding rejects texts whose last character has unused low bits set. For example,
        // "AR" and "AQ" both decode to the single byte 01, but only "AQ" re-encodes to itself.
        return string.Equals(ToBase64Url(octets), texte, StringComparison.Ordinal) ? octets : null;
    }

    /// <summary>
    /// Clé RSA de VÉRIFICATION SEULE : modulus et exposant décodés, sans partie privée.
    /// </summary>
    public static RSA CreateRsa(PublicKey cle)
    {
        ArgumentNullException.ThrowIfNull(cle);
        // On success the caller owns the returned object. If ImportParameters throws, the object
        // is disposed before the exception is rethrown.
        RSA rsa = RSA.Create();
        try
        {
            // The key's Name and Email values are decoded as modulus and exponent respectively.
            rsa.ImportParameters(
                new RSAParameters
                {
                    Modulus = FromBase64Url(cle.Name), Exponent = FromBase64Url(cle.Email)
                });
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>Lecture bornée de la ressource embarquée ; absente ou démesurée → jeu Illisible.</summary>
    private static KeyRing Initialiser()
    {
        using Stream? flux = typeof(KeyRing).Assembly.GetManifestResourceStream(StringTable.StringSlot1072());
        if (flux is null)
        {
            // A missing resource becomes a refusal rather than an exception, so DuLauncher always
            // yields a ring.
            return Refus(
                StringTable.StringSlot1073());
        }

        // Lecture progressive : le plafond mord avant toute lecture intégrale.
        using MemoryStream accumulation = new();
        byte[] tampon = new byte[ReadBufferSize];
        int lus;
        // The loop stops at the first chunk that pushes the total past 65,536 bytes. At most
        // 65,536 + 4,096 bytes are therefore held before a refusal.
        while ((lus = flux.Read(tampon, 0, tampon.Length)) > 0)
        {
            accumulation.Write(tampon, 0, lus);
            if (accumulation.Length > MaxKeySetBytes)
            {
                return Refus(
                    $"{StringTable.StringSlot1074()}{MaxKeySetBytes}{StringTable.StringSlot1075()}");
            }
        }

        // ParseJson repeats its size check; here that check can only reject an empty resource.
        return ParseJson(accumulation.ToArray());
    }

    /// <summary>Jeu Illisible : aucune clé, avec son motif.</summary>
    private static KeyRing Refus(string motif) => new(EtatDesCles.Illisible, Array.Empty<PublicKey>(), motif);

    /// <summary>
    /// The root shape is checked in order (object, schema number, key array) before any key is
    /// read, and the first failing step decides the refusal reason.
    /// </summary>
    private static KeyRing LireRacine(JsonElement racine)
    {
        if (racine.ValueKind != JsonValueKind.Object)
        {
            return Refus(StringTable.StringSlot1076());
        }

        // TryGetInt32 fails for fractional numbers, and the schema must also equal FormatVersion.
        // Schemas 1.5 and 2 are both refused, as is the string "1", which fails the kind check.
        if (!racine.TryGetProperty(StringTable.StringSlot1077(), out JsonElement schemaElement) || schemaElement.ValueKind != JsonValueKind.Number || schemaElement.TryGetInt32(out int schema) == false || schema != FormatVersion)
        {
            return Refus(
                $"{StringTable.StringSlot1078()}{FormatVersion}");
        }

        if (!racine.TryGetProperty(StringTable.StringSlot1079(), out JsonElement clesElement) || clesElement.ValueKind != JsonValueKind.Array)
        {
            return Refus(StringTable.StringSlot1080());
        }

        int n = clesElement.GetArrayLength();
        // The shared instance is returned, so Motif stays null and Etat is Transition rather than
        // Illisible.
        if (n == 0)
        {
            // Liste vide = état distinct EnTransition.
            return EnTransition;
        }

        // The count is checked before any key is decoded, so an oversized array costs no hashing;
        // 16 entries pass and 17 are refused.
        if (n > MaxKeyCount)
        {
            return Refus(
                $"{n}{StringTable.StringSlot1081()}{MaxKeyCount}{StringTable.StringSlot1082()}");
        }

        List<PublicKey> cles = new(n);
        HashSet<string> kidsVus = new(StringComparer.Ordinal);
        int index = 0;
        // One bad entry refuses the whole set; the reason names its zero-based position in the
        // array.
        foreach (JsonElement element in clesElement.EnumerateArray())
        {
            (PublicKey? cle, string? motif) = LireCle(element);
            if (cle is null)
            {
                return Refus(
                    $"{StringTable.StringSlot1083()}{index}{StringTable.StringSlot1084()}{motif}");
            }

            // Each kid must equal its key's fingerprint, so a duplicate kid means the same key
            // material is listed twice.
            if (!kidsVus.Add(cle.Kid))
            {
                return Refus(
                    $"{StringTable.StringSlot1083()}{index}{StringTable.StringSlot1085()}");
            }

            cles.Add(cle);
            index++;
        }

        return new KeyRing(EtatDesCles.Epingle, cles, null);
    }

    /// <summary>
    /// Valide une clé publique RSA (famille, algorithme, champs, décodage, taille,
    /// exposant, empreinte). Retourne la clé OU le motif de refus.
    /// </summary>
    private static (PublicKey? Cle, string? Motif) LireCle(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return (null, StringTable.StringSlot1086());
        }

        // LireTexte turns both a missing field and a non-string value into null, and the checks
        // below refuse either.
        string? kty = LireTexte(element, StringTable.StringSlot1087());
        string? alg = LireTexte(element, StringTable.StringSlot1088());
        string? kid = LireTexte(element, StringTable.StringSlot1089());
        string? n = LireTexte(element, StringTable.StringSlot1090());
        string? exposant = LireTexte(element, StringTable.StringSlot860());
        if (!string.Equals(kty, StringTable.StringSlot1091(), StringComparison.Ordinal))
        {
            return (null, StringTable.StringSlot1092());
        }

        if (!string.Equals(alg, StringTable.StringSlot1093(), StringComparison.Ordinal))
        {
            return (null, StringTable.StringSlot1094());
        }

        if (kid is null || n is null || exposant is null)
        {
            return (null, StringTable.StringSlot1095());
        }

        // Décodage strict du modulus et de l'exposant publiés.
        byte[]? octetsModulus = FromBase64Url(n);
        byte[]? octetsExposant = FromBase64Url(exposant);
        if (octetsModulus is null || octetsExposant is null)
        {
            return (null, StringTable.StringSlot1096());
        }

        // A leading zero byte is a non-minimal encoding. Refusing it keeps the byte length an
        // exact size measure for the bound check below.
        if (octetsModulus[0] == 0 || octetsExposant[0] == 0)
        {
            return (null, StringTable.StringSlot1097());
        }

        // Size is counted in whole bytes. A 256-byte modulus counts as 2048 bits and passes, while
        // a 513-byte modulus counts as 4104 bits and exceeds ReadBufferSize.
        int bits = octetsModulus.Length * 8;
        if (bits < MinModulusBits || bits > ReadBufferSize)
        {
            return (null,
                $"{StringTable.StringSlot1098()}{bits}{StringTable.StringSlot1099()}{MinModulusBits}{StringTable.StringSlot849()}{ReadBufferSize}");
        }

        // The exponent is compared as text against one fixed value, so any other exponent is
        // refused even though it decoded successfully.
        if (!string.Equals(exposant, StringTable.StringSlot1100(), StringComparison.Ordinal))
        {
            return (null,
                $"{StringTable.StringSlot1101()}{exposant}{StringTable.StringSlot1102()}{StringTable.StringSlot1100()}{StringTable.StringSlot1103()}");
        }

        // The kid is recomputed from the key material and must match exactly, so a kid cannot be
        // attached to different key material.
        string empreinte = ComputeFingerprint(n, exposant);
        if (!string.Equals(kid, empreinte, StringComparison.Ordinal))
        {
            return (null,
                $"{StringTable.StringSlot1104()}{kid}{StringTable.StringSlot1105()}{empreinte}{StringTable.StringSlot877()}");
        }

        // The fourth field is optional and stays null when it is absent or not a string.
        PublicKey cle = new(kid, n, exposant, LireTexte(element, StringTable.StringSlot1106()));
        return (cle, null);
    }

    /// <summary>Champ texte optionnel (absent ou non-texte → null).</summary>
    private static string? LireTexte(JsonElement element, string nom)
    {
        if (!element.TryGetProperty(nom, out JsonElement champ) || champ.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return champ.GetString();
    }
}
