using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvato.Shared.Juridique;

public sealed record VersionPubliee(string Id, string Version, DateOnly EnVigueurLe, IReadOnlyList<string> Langues)
{
    public string Fichier(string langue) => TextesPublies.NomDuFichier(Id, Version, langue);
}

/// <summary>
/// Le catalogue exhaustif des versions publiées, de la plus ancienne à la plus récente. Chaque relevé
/// d'acceptation renvoie ici par le couple (identifiant, version) pour exhiber le texte exact accepté.
/// </summary>
public static class RegistreDesTextes
{
    public const string Licence = "cluf";
    public const string Conditions = "cgu";
    public const string Confidentialite = "confidentialite";
    public const string Traceurs = "traceurs";
    public const string Dons = "dons";
    public const string Securite = "securite";
    public const string AccordDesTesteurs = "accord";

    public const string Francais = "fr";
    public const string Anglais = "en";

    /// <summary>La langue dans laquelle les textes font foi (CGU art. 20).</summary>
    public const string LangueOriginale = Francais;

    /// <summary>
    /// La version en vigueur d'un document — la dernière du catalogue pour cet identifiant. Lève une erreur
    /// si l'identifiant est inconnu du catalogue.
    /// </summary>
    public static VersionPubliee EnVigueur(string id) =>
        Versions.LastOrDefault(v => string.Equals(v.Id, id, StringComparison.Ordinal))
        ?? throw new ArgumentException($"Document inconnu du registre des textes : « {id} ».", nameof(id));

    /// <summary>
    /// Toutes les versions d'un document, de la plus récente à la plus ancienne. Lève une erreur si
    /// l'identifiant est inconnu du catalogue.
    /// </summary>
    public static IReadOnlyList<VersionPubliee> Historique(string id)
    {
        var historique = Versions
            .Where(v => string.Equals(v.Id, id, StringComparison.Ordinal))
            .Reverse()
            .ToArray();
        if (historique.Length == 0)
            throw new ArgumentException($"Document inconnu du registre des textes : « {id} ».", nameof(id));
        return historique;
    }

    /// <summary>La version exacte d'un document, ou <c>null</c> si absente du catalogue.</summary>
    public static VersionPubliee? Trouver(string id, string version) =>
        Versions.FirstOrDefault(v =>
            string.Equals(v.Id, id, StringComparison.Ordinal)
            && string.Equals(v.Version, version, StringComparison.Ordinal));

    public static IReadOnlyList<VersionPubliee> Versions { get; } =
    [
        new(Licence, "0.9", new DateOnly(2026, 10, 13), [Francais, Anglais]),
        new(Conditions, "0.9", new DateOnly(2026, 10, 13), [Francais, Anglais]),
        new(Confidentialite, "0.9", new DateOnly(2026, 10, 14), [Francais, Anglais]),
        new(Traceurs, "0.9", new DateOnly(2026, 10, 14), [Francais, Anglais]),
        new(Dons, "0.9", new DateOnly(2026, 10, 14), [Francais, Anglais]),
        new(Securite, "0.9", new DateOnly(2026, 10, 14), [Francais, Anglais]),

        new(Confidentialite, "0.9.1", new DateOnly(2026, 10, 15), [Francais, Anglais]),

        new(AccordDesTesteurs, "0.9", new DateOnly(2026, 11, 16), [Francais]),

        new(Licence, "0.9.1", new DateOnly(2026, 11, 18), [Francais, Anglais]),
        new(Conditions, "0.9.1", new DateOnly(2026, 11, 18), [Francais, Anglais]),
        new(Confidentialite, "0.9.1.1", new DateOnly(2026, 11, 18), [Francais, Anglais]),
        new(Dons, "0.9.1", new DateOnly(2026, 11, 18), [Francais, Anglais]),
        new(AccordDesTesteurs, "0.9.1", new DateOnly(2026, 11, 18), [Francais]),
    ];

    public static IReadOnlyList<string> Documents { get; } =
        Versions.Select(v => v.Id).Distinct(StringComparer.Ordinal).ToArray();
}
