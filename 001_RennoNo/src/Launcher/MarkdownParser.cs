using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Un bloc du texte licences, nature et libellé déjà nettoyés.
/// </summary>
/// <param name="Nature">
/// Structure du bloc, pour l'aiguillage de la popup.
/// </param>
/// <param name="Texte">
/// Libellé prêt à l'affichage.
/// </param>
public sealed record MarkdownBlock(NatureDuBloc Nature, string Texte)
{
    /// <summary>Le bloc est un titre de popup.</summary>
    public bool EstTitre => Nature is NatureDuBloc.Titre;

    /// <summary>Le bloc est un sous-bloc de partie.</summary>
    public bool EstIntertitre => Nature is NatureDuBloc.Intertitre;

    /// <summary>Le bloc est un élément de liste.</summary>
    public bool EstPuce => Nature is NatureDuBloc.Puce;
}

/// <summary>
/// Découpe en blocs nommés le Markdown des textes licences.
/// </summary>
/// <remarks>
/// L'interprète connaît un sous-ensemble des notations usuelles des textes
/// licences et produit des blocs nommés, pas du XAML.
/// </remarks>
public static partial class MarkdownParser
{
    /// <summary>
    /// Transforme un Markdown de texte licences en blocs nommés.
    /// </summary>
    /// <param name="texte">
    /// Markdown à traiter.
    /// </param>
    /// <returns>
    /// Blocs nommés, prêts pour un modèle postérieur.
    /// </returns>
    /// <remarks>
    /// Les cellules d'une ligne de tableau sont réunies en un seul élément de liste.
    /// </remarks>
    public static IReadOnlyList<MarkdownBlock> Parse(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);

        var sansLiaison = Liaison().Replace(texte.Replace("\r\n", "\n", StringComparison.Ordinal), string.Empty);

        var etat = new EtatLecture
        {
            Blocs = [],
            Tampon = new StringBuilder(),
            Nature = NatureDuBloc.Paragraphe,
        };
        var puces = false;

        void Vider() => VidangerBloc(ref etat);

        foreach (var brutCru in sansLiaison.Split('\n'))
        {
            var ligne = brutCru.TrimEnd().TrimStart();

            if (ligne.Length is 0 || ligne is "&nbsp;")
            {
                Vider();
                continue;
            }

            if (ligne.StartsWith("## ", StringComparison.Ordinal))
            {
                Vider();
                etat.Blocs.Add(new MarkdownBlock(
                    NatureDuBloc.Titre, Nettoyer(ligne[2..])));
                continue;
            }

            if (ligne.StartsWith("### ", StringComparison.Ordinal))
            {
                Vider();
                etat.Blocs.Add(new MarkdownBlock(
                    NatureDuBloc.Intertitre, Nettoyer(ligne.TrimStart('#'))));
                continue;
            }

            if (ligne.StartsWith('|'))
            {
                Vider();
                if (CelluleUnique(ligne) is { } cellule)
                {
                    etat.Blocs.Add(new MarkdownBlock(
                        NatureDuBloc.Puce, Nettoyer(cellule)));
                    puces = true;
                }
                else if (puces && etat.Blocs.Count > 0)
                {
                    etat.Blocs.RemoveAt(etat.Blocs.Count - 1);
                    puces = false;
                }

                continue;
            }

            puces = false;
            var corps = Puce().Match(ligne);

            if (corps is { Success: true })
            {
                Vider();
                etat.Nature = NatureDuBloc.Puce;
                // Le numéro d'un item ordonné est conservé en tête du texte.
                etat.Tampon
                    .Append(corps.Groups["numero"].Success
                        ? corps.Groups["numero"].Value + " "
                        : string.Empty)
                    .Append(corps.Groups["texte"].Value);
                continue;
            }

            if (etat.Tampon.Length > 0)
            {
                etat.Tampon.Append(' ');
            }

            etat.Tampon.Append(ligne);
        }

        Vider();
        return etat.Blocs;
    }

    /// <summary>Commentaire HTML, jusque sur plusieurs lignes.</summary>
    [GeneratedRegex(
        "<!--.*?-->",
        RegexOptions.CultureInvariant | RegexOptions.Singleline)]
    private static partial Regex Liaison();

    /// <summary>Puce <c>-</c>, <c>*</c> ou ordonnée <c>1.</c>, en groupes nommés.</summary>
    [GeneratedRegex(
        @"^(?:[-*]\s+|(?<numero>\d+\.)\s+)(?<texte>.*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Puce();

    /// <summary>Lien inscrit <c>[texte](cible)</c>.</summary>
    [GeneratedRegex(
        @"\[(?<texte>[^\]]+)\]\([^)]*\)",
        RegexOptions.CultureInvariant)]
    private static partial Regex Lien();

    /// <summary>Adresse nue entre chevrons.</summary>
    [GeneratedRegex(
        "<(?<adresse>(?:https?://|mailto:)[^>\\s]+)>",
        RegexOptions.CultureInvariant)]
    private static partial Regex AdresseNue();

    /// <summary>
    /// Italique étoilé, hors astérisque de puce et de liste en ligne.
    /// </summary>
    [GeneratedRegex(
        @"(?<![\w*])\*(?<texte>[^*\n]+)\*(?![\w*])",
        RegexOptions.CultureInvariant)]
    private static partial Regex ItaliqueEtoile();

    /// <summary>
    /// État de la lecture d'un texte, transmis entre les lignes.
    /// </summary>
    private struct EtatLecture
    {
        /// <summary>
        /// Texte accumulé du bloc en cours.
        /// </summary>
        public StringBuilder Tampon;

        /// <summary>
        /// Blocs nommés déjà terminés.
        /// </summary>
        public List<MarkdownBlock> Blocs;

        /// <summary>
        /// Nature du bloc en cours.
        /// </summary>
        public NatureDuBloc Nature;
    }

    /// <summary>Termine le bloc en cours et repart sur un paragraphe.</summary>
    private static void VidangerBloc(ref EtatLecture etat)
    {
        if (etat.Tampon.Length > 0)
        {
            etat.Blocs.Add(new MarkdownBlock(etat.Nature, Nettoyer(etat.Tampon.ToString())));
            etat.Tampon.Clear();
        }

        etat.Nature = NatureDuBloc.Paragraphe;
    }

    /// <summary>
    /// Cellules non vides d'une ligne de tableau, réunies en un texte, ou
    /// <see langword="null"/> si la ligne n'en porte aucune (ligne de séparation).
    /// </summary>
    /// <param name="ligne">
    /// Ligne brute à transformer.
    /// </param>
    /// <returns>
    /// Contenu, ou absence.
    /// </returns>
    private static string? CelluleUnique(string ligne)
    {
        var coupure = ligne.Trim().Trim('|');
        var morceaux = coupure.Split('|');
        var cellules = new List<string>(morceaux.Length);

        foreach (var morceau in morceaux)
        {
            var cellule = morceau.Trim();
            if (cellule.Length > 0 && cellule.Trim('-', ':').Length > 0)
            {
                cellules.Add(cellule);
            }
        }

        return cellules.Count is 0 ? null : string.Join(" — ", cellules);
    }

    /// <summary>
    /// Dépouille les liens et l'italique étoilé d'un texte.
    /// </summary>
    private static string Nettoyer(string texte)
    {
        var resultat = Lien().Replace(texte, "$1");
        resultat = AdresseNue().Replace(resultat, "$1");
        resultat = resultat.Replace("**", string.Empty, StringComparison.Ordinal);
        resultat = resultat.Replace("_", string.Empty, StringComparison.Ordinal);
        resultat = ItaliqueEtoile().Replace(resultat, "$1");
        return resultat.Trim();
    }
}
