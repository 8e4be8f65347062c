using System.Security.Cryptography;
using System.Text.Json;
using Auth;
using RennoNo.Services;

namespace Launcher.Core;

/// <summary>
/// Vérificateur de demande signée — contrôle l'authenticité d'un contenu par RSA-SHA256.
/// </summary>
/// <remarks>
/// <para>
/// Format de la demande : JSON UTF-8 <c>{ "signatures": [ { "kid", "alg", "sig" } ] }</c> avec
/// <c>sig</c> en base64 standard. Une demande illisible est refusée sans lever d'exception.
/// </para>
/// <para>
/// Algorithme : seul <c>"RS256"</c> (RSASSA-PKCS1-v1_5, SHA-256) est vérifié ; les signes d'un autre
/// algorithme sont ignorés. Les clés viennent du trousseau épinglé ; sans clés épinglées, la vérification échoue.
/// </para>
/// </remarks>
public static class SignatureVerifier
{
    /// <summary>Taille maximale de la demande signée, en octets.</summary>
    public const int MaxPayloadBytes = 16384;

    /// <summary>Nombre maximal de signes acceptés dans la demande.</summary>
    public const int MaxEntries = 8;

    /// <summary>Longueur maximale, en caractères base64, d'une signature <c>RS256</c>.</summary>
    public const int MaxSignatureLength = 2048;

    /// <summary>Vérifie le contenu contre la demande signée, en se limitant aux clés admises si elles sont données.</summary>
    public static SignatureVerification Verify(ReadOnlySpan<byte> payloadBrut, ReadOnlySpan<byte> demandeSigneeBrute,
        KeyRing cles, IReadOnlyCollection<string>? kidsAdmis = null)
    {
        ArgumentNullException.ThrowIfNull(cles);

        if (cles.Etat != EtatDesCles.Epingle)
        {
            return new SignatureVerification(IssueDeSignature.AucuneCleConnue, null,
                "cles pub non epinglees (signature refusee, fail-closed)");
        }

        if (demandeSigneeBrute.Length == 0 || demandeSigneeBrute.Length > MaxPayloadBytes)
        {
            return Unreadable(
                $"demande vide ou > {demandeSigneeBrute.Length} octets (max {MaxPayloadBytes})");
        }

        List<(string Kid, string Alg, string Sig)> les_signes;
        string? erreur;
        try
        {
            var analyseur = new Utf8JsonReader(demandeSigneeBrute,
                new JsonReaderOptions { MaxDepth = 4 });
            using JsonDocument document = JsonDocument.ParseValue(ref analyseur);
            (les_signes, erreur) = ParseEntries(document.RootElement);
            if (les_signes == null)
            {
                return Unreadable(erreur!);
            }
        }
        catch (JsonException e)
        {
            return Unreadable("JSON malforme : " + e.Message);
        }
        catch (InvalidOperationException e)
        {
            return Unreadable("structure JSON inattendue : " + e.Message);
        }

        byte[] payload = payloadBrut.ToArray();

        bool algoAttendu = false;
        foreach ((string kid, string alg, string sig) in les_signes)
        {
            if (!string.Equals(alg, KeyRing.Algorithm, StringComparison.Ordinal))
            {
                continue;
            }

            PublicKey? clePublique = cles.FindKey(kid);
            if (clePublique == null)
            {
                continue;
            }
            if (kidsAdmis != null && !IsAllowed(kidsAdmis, kid))
            {
                continue;
            }
            algoAttendu = true;

            // Base64 malformé : on passe au signe suivant.
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(sig);
            }
            catch (FormatException)
            {
                continue;
            }

            using RSA cle = KeyRing.CreateRsa(clePublique);
            if (cle.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new SignatureVerification(IssueDeSignature.Valide, kid, null);
            }
        }

        if (!algoAttendu)
        {
            return new SignatureVerification(IssueDeSignature.AucuneCleConnue, null,
                "aucun signe avec algorithme attendu / kid epingle");
        }

        return new SignatureVerification(IssueDeSignature.Invalide, null, "verification RSA-SHA256 echouee");
    }

    /// <summary>Lit le tableau <c>signatures</c> de la demande ; tout écart donne un message d'erreur, jamais une exception.</summary>
    private static (List<(string Kid, string Alg, string Sig)>? signes, string? erreur)
        ParseEntries(JsonElement racine)
    {
        if (racine.ValueKind != JsonValueKind.Object
            || !racine.TryGetProperty("signatures", out JsonElement tableau)
            || tableau.ValueKind != JsonValueKind.Array)
        {
            return (null, "structure de demande invalide (tableau 'signatures' attendu)");
        }

        int nombre = tableau.GetArrayLength();
        if (nombre == 0 || nombre > MaxEntries)
        {
            return (null, $"nombre de signes hors bornes ({nombre}, attendu 1..{MaxEntries})");
        }

        var leSigne = new List<(string Kid, string Alg, string Sig)>(nombre);
        int indice = 0;
        foreach (JsonElement element in tableau.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object
                || ReadString(element, "kid") is not { Length: > 0 and <= 128 } kid
                || ReadString(element, "alg") is not { Length: > 0 and <= 32 } alg
                || ReadString(element, "sig") is not { Length: > 0 } sig
                || (string.Equals(alg, KeyRing.Algorithm, StringComparison.Ordinal)
                    && sig.Length > MaxSignatureLength))
            {
                return (null, $"signe {indice} invalide (champs kid/alg/sig requis, longueurs bornees)");
            }
            leSigne.Add((kid, alg, sig));
            indice++;
        }
        return (leSigne, null);
    }

    private static bool IsAllowed(IReadOnlyCollection<string> admis, string kid)
    {
        foreach (string autorise in admis)
        {
            if (string.Equals(autorise, kid, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private static string? ReadString(JsonElement element, string nom)
        => element.TryGetProperty(nom, out JsonElement valeur)
           && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()
            : null;
    private static SignatureVerification Unreadable(string erreur)
        => new(IssueDeSignature.Illisible, null, erreur);
}
