using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melvato.Shared.Nouvelles;

/// <summary>Le fichier statique où vivent les nouvelles du jeu.</summary>
public static partial class FichierDesNouvelles
{
    /// <summary>Le chemin du fichier, à la racine du site.</summary>
    public const string Chemin = "/nouvelles-du-jeu.json";

    /// <summary>La version du format que le fichier écrit dans <c>schemaVersion</c>.</summary>
    public const int VersionDuSchema = 1;

    /// <summary>La taille au-delà de laquelle le texte n'est pas lu.</summary>
    public const int OctetsAuPlus = 16384;

    /// <summary>Le titre, en mesure de caractères, au-delà duquel une nouvelle est écartée.</summary>
    public const int TitreAuPlus = 60;

    /// <summary>La phrase, en mesure de caractères, au-delà de laquelle une langue est écartée d'une nouvelle.</summary>
    public const int PhraseAuPlus = 160;

    /// <summary>La longueur, en unités de code, au-delà de laquelle une sorte est écartée.</summary>
    public const int SorteAuPlus = 40;

    /// <summary>Le produit que désigne la valeur <c>"jeu"</c>.</summary>
    public const string ProduitJeu = "jeu";

    /// <summary>Le produit que désigne la valeur <c>"launcher"</c>.</summary>
    public const string ProduitLauncher = "launcher";

    /// <summary>Les nouvelles d'un texte lu, dans leur ordre du fichier.</summary>
    /// <param name="octets">Le texte, en UTF-8, tel que le serveur l'a donné — le préfixe d'encodage avec.</param>
    /// <param name="auPlus">Le nombre de nouvelles au-delà duquel on s'arrête.</param>
    /// <param name="avertir">De qui remonter ce qui disparaît du fichier, en appel et en silence par défaut.</param>
    /// <returns>
    ///   La liste de ce qui reste, dans l'ordre du fichier — jamais davantage que <paramref name="auPlus"/>.
    /// </returns>
    public static IReadOnlyList<NouvelleDuFichier> Lire(
        ReadOnlySpan<byte> octets,
        int auPlus,
        Action<string>? avertir)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(auPlus);

        if (octets.Length > OctetsAuPlus)
        {
            avertir?.Invoke($"{octets.Length} octets, {OctetsAuPlus} au plus : aucune nouvelle.");
            return [];
        }

        // Le préfixe d'encodage UTF-8 est retiré avant la lecture.
        if (octets.StartsWith("\uFEFF"u8))
        {
            octets = octets[3..];
        }

        try
        {
            using (JsonDocument racine = JsonDocument.Parse(octets.ToArray(), OptionsDeLecture))
            {
                JsonElement racineEl = racine.RootElement;

                if (!EstDuSchema(racineEl))
                {
                    avertir?.Invoke($"schemaVersion absent ou autre que {VersionDuSchema} : aucune nouvelle.");
                    return [];
                }

                if (!racineEl.TryGetProperty("nouvelles", out JsonElement nouvellesEl) ||
                    nouvellesEl.ValueKind != JsonValueKind.Array)
                {
                    avertir?.Invoke("« nouvelles » absent ou pas une liste : aucune nouvelle.");
                    return [];
                }

                var lues = new List<NouvelleDuFichier>();
                var ids = new HashSet<string>(StringComparer.Ordinal);
                int rang = 0;

                foreach (JsonElement entree in nouvellesEl.EnumerateArray())
                {
                    if (lues.Count == auPlus)
                    {
                        break;
                    }

                    NouvelleDuFichier? une = LireUne(entree, $"nouvelles[{rang}]", ids, avertir);

                    if (une is not null)
                    {
                        lues.Add(une);
                    }

                    rang++;
                }

                return lues;
            }
        }
        catch (JsonException ex)
        {
            avertir?.Invoke($"illisible ({ex.Message}) : aucune nouvelle.");
            return [];
        }
    }

    /// <summary>Vrai quand la racine du texte est du schéma que ce code sait lire.</summary>
    public static bool EstDuSchema(JsonElement racine) =>
        racine.ValueKind == JsonValueKind.Object &&
        racine.TryGetProperty("schemaVersion", out JsonElement schemaElt) &&
        schemaElt.ValueKind == JsonValueKind.Number &&
        schemaElt.TryGetInt32(out int version) &&
        version == VersionDuSchema;

    /// <summary>Vrai quand <paramref name="texte"/> prend la forme d'un numéro de version, deux à quatre segments.</summary>
    public static bool EstUnNumeroDeVersion(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        return NumeroDeVersion().IsMatch(texte);
    }

    /// <summary>Vrai quand <paramref name="texte"/> prend la forme d'un identifiant.</summary>
    public static bool EstUnIdentifiant(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        return Identifiant().IsMatch(texte);
    }

    /// <summary>Le produit que prend <paramref name="texte"/>, ou rien quand il ne prend aucun des deux.</summary>
    /// <param name="texte">Le texte lu dans le fichier — borné par la forme <c>"jeu" / "launcher"</c> du schéma.</param>
    /// <returns><see cref="ProduitJeu"/>, <see cref="ProduitLauncher"/> ou <see langword="null"/>.</returns>
    public static string? LireLeProduit(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        string forme = texte.Trim();

        if (string.Equals(forme, ProduitJeu, StringComparison.OrdinalIgnoreCase))
        {
            return ProduitJeu;
        }

        if (string.Equals(forme, ProduitLauncher, StringComparison.OrdinalIgnoreCase))
        {
            return ProduitLauncher;
        }

        return null;
    }

    /// <remarks>
    ///   DOM plutôt que désérialisation : une entrée de forme inattendue (<c>date</c> en nombre,
    ///   <c>fr</c> absent…) ne doit écarter que sa propre nouvelle, pas tout le fichier.
    /// </remarks>
    private static NouvelleDuFichier? LireUne(
        JsonElement entree,
        string ou,
        HashSet<string> ids,
        Action<string>? avertir)
    {
        if (entree.ValueKind != JsonValueKind.Object)
        {
            avertir?.Invoke($"{ou} : pas un objet, écartée.");
            return null;
        }

        if (!entree.TryGetProperty("date", out JsonElement dateEl) ||
            dateEl.ValueKind != JsonValueKind.String ||
            !DateOnly.TryParseExact(
                dateEl.GetString(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly date))
        {
            avertir?.Invoke($"{ou}.date : absente ou autre qu'AAAA-MM-JJ, écartée.");
            return null;
        }

        TexteDeLaNouvelle? francais = LireLeTexte(entree, "fr", ou, avertir);
        TexteDeLaNouvelle? anglais = LireLeTexte(entree, "en", ou, avertir);

        if (francais is null || anglais is null)
        {
            return null;
        }

        string? id = Facultatif(entree, "id", ou, avertir, t =>
            EstUnIdentifiant(t) ? t : null);

        if (id is not null && !ids.Add(id))
        {
            avertir?.Invoke($"{ou}.id : « {id} » déjà pris par une nouvelle d'avant, champ écarté.");
            id = null;
        }

        string? produit = Facultatif(entree, "produit", ou, avertir, LireLeProduit);

        return new NouvelleDuFichier(date, francais, anglais)
        {
            Id = id,
            Sorte = Facultatif(entree, "sorte", ou, avertir, t =>
                t.Length <= SorteAuPlus && EstUnIdentifiant(t) ? t : null),
            Version = Facultatif(entree, "version", ou, avertir, t =>
                EstUnNumeroDeVersion(t) ? t : null),
            Produit = produit,
            ALaUne = LireLaUne(entree, ou, avertir),
        };
    }

    /// <summary>Le texte d'une langue de l'entrée, ou rien (et un avertissement) quand il manque ou déborde.</summary>
    private static TexteDeLaNouvelle? LireLeTexte(
        JsonElement entree,
        string langue,
        string ou,
        Action<string>? avertir)
    {
        if (!entree.TryGetProperty(langue, out JsonElement texteEl) ||
            texteEl.ValueKind != JsonValueKind.Object)
        {
            avertir?.Invoke($"{ou}.{langue} : absent, écartée.");
            return null;
        }

        string? titre = LireUnChamp(texteEl, "titre", TitreAuPlus, $"{ou}.{langue}", avertir);
        string? phrase = LireUnChamp(texteEl, "phrase", PhraseAuPlus, $"{ou}.{langue}", avertir);

        return titre is not null && phrase is not null ? new TexteDeLaNouvelle(titre, phrase) : null;
    }

    /// <summary>La chaîne d'un champ du texte, ou rien quand elle manque, déborde ou ne passe pas le nettoyage.</summary>
    private static string? LireUnChamp(
        JsonElement texte,
        string champ,
        int auPlus,
        string ou,
        Action<string>? avertir)
    {
        if (!texte.TryGetProperty(champ, out JsonElement valeur) ||
            valeur.ValueKind != JsonValueKind.String)
        {
            avertir?.Invoke($"{ou}.{champ} : absent, écartée.");
            return null;
        }

        string? valeurNettoyee = TexteDuJoueur.Nettoyer(valeur.GetString() ?? string.Empty);

        if (valeurNettoyee is null)
        {
            avertir?.Invoke($"{ou}.{champ} : vide, avec un lien, un pictogramme ou un mot de métier, " +
                "écartée.");
            return null;
        }

        if (valeurNettoyee.Length > auPlus)
        {
            avertir?.Invoke($"{ou}.{champ} : {valeurNettoyee.Length} caractères, {auPlus} au plus, " +
                "écartée.");
            return null;
        }

        return valeurNettoyee;
    }

    /// <summary>Le champ facultatif lu en toutes lettres, ou rien quand il manque, est nul ou ne prend pas sa forme.</summary>
    /// <remarks>
    ///   Un champ écarté ne supprime pas la nouvelle : l'annonce reste, sans ce champ.
    /// </remarks>
    private static string? Facultatif(
        JsonElement entree,
        string champ,
        string ou,
        Action<string>? avertir,
        Func<string, string?> lire)
    {
        if (!entree.TryGetProperty(champ, out JsonElement valeur) ||
            valeur.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        string? lu = valeur.ValueKind == JsonValueKind.String
            ? lire((valeur.GetString() ?? string.Empty).Trim())
            : null;

        if (lu is null)
        {
            avertir?.Invoke($"{ou}.{champ} : {Extrait(valeur.GetRawText())} ne se lit pas, champ " +
                "écarté, la nouvelle reste.");
        }

        return lu;
    }

    /// <summary>La valeur de <c>aLaUne</c>, faux s'il manque ; un autre type est écarté.</summary>
    private static bool LireLaUne(JsonElement entree, string ou, Action<string>? avertir)
    {
        if (!entree.TryGetProperty("aLaUne", out JsonElement valeur))
        {
            return false;
        }

        bool estUnBooleen = valeur.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;

        if (!estUnBooleen)
        {
            avertir?.Invoke($"{ou}.aLaUne : {Extrait(valeur.GetRawText())} n'est ni true ni false, champ " +
                "écarté, la nouvelle reste.");
        }

        return valeur.ValueKind == JsonValueKind.True;
    }

    private static string Extrait(string brut) =>
        brut.Length <= SorteAuPlus ? brut : string.Concat(brut.AsSpan(0, SorteAuPlus), "…");

    [GeneratedRegex("^[0-9]{1,4}(?:\\.[0-9]{1,4}){1,3}\\z", RegexOptions.CultureInvariant, 100)]
    private static partial Regex NumeroDeVersion();

    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,58}[a-z0-9])?\\z", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Identifiant();

    private static readonly JsonDocumentOptions OptionsDeLecture = new()
    {
        MaxDepth = 8,
    };
}
