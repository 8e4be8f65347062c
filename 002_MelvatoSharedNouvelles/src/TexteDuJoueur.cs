/*
 * Turns a raw news line into the wording shown to the player, or into null when nothing in it is
 * meant for them. Nettoyer blanks control and format characters, then strips pull-request numbers
 * and leftover punctuation through SansNumero. It then rejects the result when it has no letter or
 * digit, looks like a link, or fails EstPourLeJoueur. The generated regexes hold no state, and
 * SansNumero applies them in a fixed order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Melvato.Shared.Nouvelles;

/// <summary>
/// Garde uniquement les formulations qui parlent encore au joueur.
/// </summary>
public static partial class TexteDuJoueur
{
    // Les références de pull request : « (PR #42, #43) », « (PR #45) », « #52 ».

    /// <summary>
    /// Forme adressée au joueur. <c>null</c> si le texte ne dit plus rien.
    /// </summary>
    public static string? Nettoyer(string brut)
    {
        ArgumentNullException.ThrowIfNull(brut);

        var normalise = new StringBuilder(brut.Length);
        foreach (char caractere in brut)
        {
            // Invisible or control characters become spaces rather than being dropped, so the
            // words on either side stay apart; the Espaces pass later collapses the extra spaces.
            normalise.Append(char.GetUnicodeCategory(caractere) is UnicodeCategory.Control
                or UnicodeCategory.Format ? ' ' : caractere);
        }

        string formulation = SansNumero(normalise.ToString());

        // The checks run on the cleaned text. For example, "(PR #45)" alone reduces to an empty
        // string and yields null, because no letter or digit is left.
        return !PorteUneLettre(formulation)
            || formulation.Contains("://", StringComparison.Ordinal)
            || formulation.Contains("www.", StringComparison.OrdinalIgnoreCase)
            || !EstPourLeJoueur(formulation)
            ? null
            : formulation;
    }

    public static bool PorteUneLettre(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        foreach (char caractere in texte)
        {
            if (char.IsLetterOrDigit(caractere))
            {
                return true;
            }
        }

        return false;
    }

    public static string SansNumero(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        // Order matters. Whole parenthesized groups go first, so "Nouvelle carte (PR #42, #43) |
        // ..." loses " (PR #42, #43)" in one piece. Only then are a loose "PR #45" and a bare
        // "#52" removed.
        string retire = ReferencesEntreParentheses().Replace(texte, string.Empty);
        retire = ReferenceDePr().Replace(retire, string.Empty);
        retire = NumeroSeul().Replace(retire, string.Empty);
        // Removals above can leave "( )" behind, and this pass drops it together with the space
        // before it.
        retire = ParenthesesVides().Replace(retire, string.Empty);
        // An opening parenthesis followed only by an ellipsis at the end of the text is replaced
        // with a plain "...".
        retire = ParentheseCoupee().Replace(retire, "...");
        retire = EspaceAvantPonctuation().Replace(retire, "$1");
        retire = Espaces().Replace(retire, " ").Trim();
        // Runs after trimming, so in the example " | ..." at the end is removed and "Nouvelle
        // carte" remains. The trailing-separator and leading-bar passes then clean both ends.
        retire = BarreFinale().Replace(retire, string.Empty);
        retire = SeparateurFinal().Replace(retire, string.Empty);

        return BarreInitiale().Replace(retire, string.Empty);
    }

    /// <summary>
    /// <c>false</c> si le texte n'est pas destiné au joueur : il porte un
    /// pictogramme ou un mot du métier.
    /// </summary>
    public static bool EstPourLeJoueur(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        if (Pictogrammes.Porte(texte))
        {
            return false;
        }

        // Words are runs of letters and digits, so "community" is one token and never equals
        // "unity". "Unity-based" splits into "Unity" and "based", so it is rejected.
        foreach (Match mot in Mots().Matches(texte))
        {
            if (MotsDeMetier.Contains(mot.Value))
            {
                return false;
            }
        }

        return true;
    }

    // Vocabulaire du développement. Comparé mot entier pour mot entier :
    // « unity » ne doit pas mettre à l'écart « community ».
    private static readonly HashSet<string> MotsDeMetier = new(StringComparer.OrdinalIgnoreCase)
    {
        "prefab", "prefabs", "shader", "shaders", "unity",
        "commit", "commits", "merge", "refactor", "debug",
        "essai", "essais", "relecture", "relectures", "mutant", "mutants", "banc", "bancs",
    };

    /// <summary>
    /// Accepts several references inside one pair of parentheses, separated by a comma, semicolon,
    /// slash or ampersand, each with an optional "PR" prefix.
    /// </summary>
    [GeneratedRegex(@"\s*\(\s*(?:PR\s*)?#\d+(?:\s*[,;/&]\s*(?:PR\s*)?#\d+)*\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferencesEntreParentheses();

    [GeneratedRegex(@"\bPR\s*#\d+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferenceDePr();

    /// <summary>
    /// Leaves a "#" number alone when it directly follows a letter, digit, underscore or ampersand.
    /// </summary>
    [GeneratedRegex(@"(?<![\w&])#\d+\b", RegexOptions.CultureInvariant)]
    private static partial Regex NumeroSeul();

    [GeneratedRegex(@"\s*\(\s*\)", RegexOptions.CultureInvariant)]
    private static partial Regex ParenthesesVides();

    [GeneratedRegex(@"\s*\(\s*(?:\.\.\.|…)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex ParentheseCoupee();

    [GeneratedRegex(@"\s*\|\s*(?:\.\.\.|…)?$", RegexOptions.CultureInvariant)]
    private static partial Regex BarreFinale();

    /// <summary>
    /// Strips any run of spaces, commas, semicolons, colons and dashes left at the end.
    /// </summary>
    [GeneratedRegex(@"[\s,;:—–-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SeparateurFinal();

    [GeneratedRegex(@"^[\s|]+", RegexOptions.CultureInvariant)]
    private static partial Regex BarreInitiale();

    [GeneratedRegex(@"\s+([,.)])", RegexOptions.CultureInvariant)]
    private static partial Regex EspaceAvantPonctuation();

    [GeneratedRegex(@"\s{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Espaces();

    [GeneratedRegex(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex Mots();
}
