using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Launcher.Core;

/// <summary>Un morceau : le nom de sa ressource et son titre.</summary>
public sealed record TrackRef(string Ressource, string Titre);

/// <summary>Ce que Melvato joue.</summary>
public static class TrackCatalog
{
    /// <summary>Le dossier des ressources musicales.</summary>
    public const string FolderPrefix = "Musique/";

    /// <summary>Les musiques de Melvato, dans l'ordre du catalogue.</summary>
    public static IReadOnlyList<TrackRef> Tous => _tous;

    /// <summary>Les musiques qui sont dans <paramref name="assemblage"/>, dans l'ordre de
    /// <see cref="Tous"/>.</summary>
    public static IReadOnlyList<TrackRef> ListTracks(Assembly assemblage)
    {
        ArgumentNullException.ThrowIfNull(assemblage);

        return Tous
            .Where(morceau => assemblage.GetManifestResourceInfo(morceau.Ressource) is not null)
            .ToList();
    }

    /// <summary>Ouvre le flux d'une musique sans la charger en entier ; <c>null</c> si la ressource
    /// manque.</summary>
    public static Stream? OpenStream(Assembly assemblage, TrackRef morceau)
    {
        ArgumentNullException.ThrowIfNull(assemblage);
        ArgumentNullException.ThrowIfNull(morceau);

        return assemblage.GetManifestResourceStream(morceau.Ressource);
    }

    private static readonly IReadOnlyList<TrackRef> _tous = new TrackRef[]
    {
        new("Musique/CheminDuMatin.mp3", "La silencieuse aubade"),
        new("Musique/HesitationOndulee.mp3", "Les chansons oubliées"),
    };
}
