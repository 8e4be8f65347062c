using System.Globalization;
using System.Text;

namespace Melvato.Shared.Nouvelles;

/// <summary>
///   Les pictogrammes qu'un texte ne prend pas : dessin d'icône, emoji, flèche pleine et symbole de
///   mise, ponctuation d'interrobang, repérés par point de code.
/// </summary>
public static class Pictogrammes
{
    /// <summary>Le point de code de la puce « • ».</summary>
    private const int Puce = 0x2022;

    /// <summary>Les pictogrammes des blocs, dans l'ordre du repérage.</summary>
    private static readonly (int debut, int fin, string nom)[] Blocs =
    [
        (0x20DD, 0x20E4, "les signes combinants qui encadrent (le cercle, le carré, la touche)"),
        (0x2190, 0x21FF, "les flèches"),
        (0x2300, 0x23FF, "les symboles techniques (le sablier, le bouton d'alimentation)"),
        (0x2460, 0x24FF, "les lettres et chiffres cerclés"),
        (0x2500, 0x259F, "les filets et les pavés"),
        (0x25A0, 0x25FF, "les formes géométriques (le losange plein, le triangle de lecture)"),
        (0x2600, 0x27BF, "les symboles divers et les dingbats (l'avertissement, la coche, l'étoile)"),
        (0x27F0, 0x27FF, "les flèches, supplément A"),
        (0x2900, 0x297F, "les flèches, supplément B"),
        (0x2B00, 0x2BFF, "les symboles et flèches divers (l'étoile, la flèche pleine)"),
        (0xE000, 0xF8FF, "la zone d'usage privé : le glyphe d'une police d'icônes"),
        (0xFE00, 0xFE0F, "les sélecteurs de variante : la forme emoji d'un signe"),
        (0xFFE9, 0xFFEE, "les flèches et les formes en demi-chasse"),
        (0x1F000, 0x1FAFF, "les emoji et les pictogrammes du plan 1"),
        (0xE0000, 0xE007F, "les étiquettes des drapeaux"),
    ];

    /// <summary>Les points de code isolés, hors de tout bloc de pictogrammes.</summary>
    private static readonly Dictionary<int, string> Isoles = new()
    {
        [0x200D] = "la jonction des emoji",                       // ZWJ
        [0x2023] = "la puce triangulaire",                        // ‣
        [0x203C] = "le double point d'exclamation",               // ‼
        [0x2043] = "la puce en trait d'union",                    // ⁃
        [0x2049] = "le point d'exclamation et d'interrogation",   // ⁉
        [0x2139] = "le signe d'information",                      // ℹ
        [0x2219] = "la puce de l'opérateur",                      // ∙
        [0x2248] = "« ≈ » mis pour « environ »",
        [0x2260] = "« ≠ » mis pour « différent de »",
        [0x2264] = "« ≤ » mis pour « au plus »",
        [0x2265] = "« ≥ » mis pour « au moins »",
        [0x2981] = "la puce pleine de la notation Z",             // ⦁
        [0x3030] = "le trait ondulé",                             // 〰
        [0x303D] = "la marque d'alternance",                      // 〽
        [0x3297] = "le signe des félicitations",                  // ㊗
        [0x3299] = "le signe du secret",                          // ㊙
    };

    /// <summary>Les flèches tapées en deux caractères ASCII, mises pour un mot.</summary>
    private static readonly string[] FlechesTapees = ["->", "<-", "=>", ">>"];

    /// <summary>
    ///   Les points de code de <paramref name="texte"/> qui sont un pictogramme, nommés et
    ///   placés, dans l'ordre du texte, puis les flèches tapées.
    /// </summary>
    /// <remarks>Le repérage porte sur les points de code : un emoji de plusieurs points est repéré un à un, chacun avec sa place, jointure comprise.</remarks>
    /// <returns>Une liste vide quand le texte ne porte ni pictogramme ni flèche tapée.</returns>
    public static IReadOnlyList<string> Trouver(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        var trouves = new List<string>();
        bool masque = texte.Length > 0 && texte.All(c => c == Puce);
        int place = 0;

        foreach (Rune rune in texte.EnumerateRunes())
        {
            string? nom = Refus(rune, masque);

            if (nom is not null)
            {
                trouves.Add(string.Create(CultureInfo.InvariantCulture,
                    $"« {rune} » (U+{rune.Value:X4}, {nom}) en position {place}"));
            }

            place += rune.Utf16SequenceLength;
        }

        foreach (string fleche in FlechesTapees)
        {
            int index = texte.IndexOf(fleche, StringComparison.Ordinal);

            while (index >= 0)
            {
                trouves.Add(string.Create(CultureInfo.InvariantCulture,
                    $"« {fleche} » (une flèche tapée, mise pour un mot) en position {index}"));
                index = texte.IndexOf(fleche, index + fleche.Length, StringComparison.Ordinal);
            }
        }

        return trouves;
    }

    /// <summary>Vrai quand <paramref name="texte"/> porte au moins un pictogramme.</summary>
    public static bool Porte(string texte) => Trouver(texte).Count > 0;

    private static string? Refus(Rune rune, bool masque)
    {
        int code = rune.Value;

        // Dans un texte fait de puces seules (un mot de passe masqué), la puce passe ; ailleurs, elle
        // est refusée.
        if (code == Puce)
        {
            return masque ? null : "une puce hors du masque d'un mot de passe";
        }

        if (Isoles.TryGetValue(code, out string? isole))
        {
            return isole;
        }

        foreach ((int debut, int fin, string nom) in Blocs)
        {
            if (code >= debut && code <= fin)
            {
                return nom;
            }
        }

        return null;
    }
}
