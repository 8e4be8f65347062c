using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melvato.Shared.Juridique;

public sealed record TextePublie(
    string Id,
    string Version,
    string Langue,
    DateOnly EnVigueurLe,
    string Contenu,
    string Empreinte);

/// <summary>
/// Les textes que le joueur lit et accepte — CGU 3.4 et CLUF art. 14 : ici, <b>un seul
/// jeu d'octets fait foi</b>, celui du fichier <c>.md</c> embarqué comme ressource d'assembly. L'application
/// affiche ce texte, et le relevé enregistre l'empreinte SHA-256 de ce même texte normalisé (
/// <see cref="TextePublie.Empreinte"/>) : le texte montré et le texte empreinté sont strictement identiques.
/// 
/// Aucun appel réseau n'est fait : relisible sans connexion comme sans compte. Plusieurs langues peuvent
/// coexister pour un même (identifiant, version) ; à ce jour, seul le français fait foi (CGU art. 20, et
/// CLUF art. 14.1 pour la licence). L'accord des testeurs, lui, n'existe qu'en français.
/// </summary>
public static class TextesPublies
{
    public const string Extension = ".md";

    public const string PrefixeDesRessources = $"{nameof(Melvato)}.{nameof(Shared)}.{nameof(Juridique)}.Textes.";

    /// <summary>
    /// Le nom de fichier avec l'extension — le même que celui de la ressource embarquée, sans son préfixe.
    /// </summary>
    public static string NomDuFichier(string id, string version, string langue) =>
        $"{id}-{version}-{langue}{Extension}";

    /// <summary>
    /// Le texte exact : encodage UTF-8 (CGU art. 16.4), retours ligne en LF seul (fins de ligne
    /// normalisées à LF, sans BOM). L'empreinte SHA-256 de ce contenu normalisé est celle que le relevé
    /// d'acceptation enregistre (<see cref="TextePublie.Empreinte"/>).
    /// </summary>
    public static string Normaliser(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);
        return texte
            .TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    /// <summary>L'empreinte SHA-256 (hexadécimal majuscule) d'un texte déjà normalisé.</summary>
    public static string EmpreinteDe(string texteNormalise)
    {
        ArgumentNullException.ThrowIfNull(texteNormalise);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texteNormalise)));
    }

    /// <summary>
    /// Le texte exact d'un document à une langue donnée — la ressource quitte l'assembly, intacte, sans
    /// aucune transformation autre que la normalisation des retours ligne. Lève
    /// <see cref="InvalidOperationException"/> si l'assembly a été compilée sans ce fichier, ce qui est une
    /// erreur de construction et non une erreur du joueur.
    /// </summary>
    public static string LireContenu(string id, string version, string langue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(langue);

        var nomDeLaRessource = PrefixeDesRessources + NomDuFichier(id, version, langue);
        using var flux = typeof(TextesPublies).Assembly.GetManifestResourceStream(nomDeLaRessource)
            ?? throw new InvalidOperationException(
                $"Texte juridique absent de l'assembly : {nomDeLaRessource}.");
        using var lecteur = new StreamReader(flux, Encoding.UTF8);
        return Normaliser(lecteur.ReadToEnd());
    }

    public static TextePublie Lire(VersionPubliee version, string langue)
    {
        ArgumentNullException.ThrowIfNull(version);
        var contenu = LireContenu(version.Id, version.Version, langue);
        return new(version.Id, version.Version, langue, version.EnVigueurLe,
            contenu, EmpreinteDe(contenu));
    }
}
