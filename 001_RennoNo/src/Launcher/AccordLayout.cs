/*
 * Splits the accord Markdown in one pass into its blockquotes, each parsed as a ContentSection,
 * and a full text in reading order where quoted lines lose their '>' marker. A quote runs over
 * consecutive '>' lines. The local Fermer closes it at the next other line, and once more after
 * the loop for a quote that reaches the end.
 */
using System.Text;
using Auth;

namespace Launcher;

/// <summary>
/// La mise en page de l'accord des testeurs : les encadrés du Markdown (citations <c>&gt;</c>), montrés en
/// tête, et le texte entier dans son ordre, encadrés compris. Une citation qui s'ouvre sur
/// <c>[!WARNING]</c> ou <c>[!CAUTION]</c> avertit ; sur une version nouvelle, tous les encadrés avertissent.
/// </summary>
public sealed record AccordLayout(IReadOnlyList<ContentSection> Encadres, IReadOnlyList<MarkdownBlock> TexteEntier)
{
    public static AccordLayout Parse(string contenu, bool nouvelleVersion)
    {
        ArgumentNullException.ThrowIfNull(contenu);

        var encadres = new List<ContentSection>();
        var entier = new StringBuilder();
        StringBuilder? citation = null;
        var avertit = false;
        var titre = string.Empty;

        // Does nothing outside a quote, so it can be called for every non-quote line. The warning
        // flag is forced on when nouvelleVersion is set.
        void Fermer()
        {
            if (citation is null)
            {
                return;
            }
            encadres.Add(new ContentSection(titre, avertit || nouvelleVersion, MarkdownParser.Parse(citation.ToString())));
            citation = null;
        }

        foreach (var brute in contenu.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Indented '>' lines still count as quotes, while other lines go to the full text
            // untrimmed.
            var ligne = brute.TrimStart();
            if (!ligne.StartsWith('>'))
            {
                Fermer();
                entier.Append(brute).Append('\n');
                continue;
            }

            var dedans = ligne[1..].TrimStart();
            if (citation is null)
            {
                citation = new StringBuilder();
                avertit = false;
                titre = string.Empty;
                // Only a quote's first line is checked for a marker or a heading. For '>
                // [!WARNING] Attention', fin is 9, genre is WARNING, and the title Attention goes
                // to the full text only, not into the quote body. '[!]' fails the > 2 test and
                // stays in the body.
                if (dedans.StartsWith("[!", StringComparison.Ordinal) && dedans.IndexOf(']') is > 2 and var fin)
                {
                    var genre = dedans[2..fin].ToUpperInvariant();
                    avertit = genre is "WARNING" or "CAUTION";
                    titre = dedans[(fin + 1)..].Trim();
                    entier.Append(titre).Append('\n');
                    continue;
                }
                if (dedans.StartsWith('#'))
                {
                    titre = dedans.TrimStart('#').Trim();
                    entier.Append(dedans).Append('\n');
                    continue;
                }
            }

            citation.Append(dedans).Append('\n');
            entier.Append(dedans).Append('\n');
        }

        Fermer();
        return new AccordLayout(encadres, MarkdownParser.Parse(entier.ToString()));
    }
}
