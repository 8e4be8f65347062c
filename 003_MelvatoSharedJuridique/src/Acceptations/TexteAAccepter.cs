using System.Text.Json.Serialization;

namespace Melvato.Shared.Juridique.Acceptations;

/// <summary>
/// Un texte dans la langue d'affichage : l'intitulé, la date d'entrée en vigueur, le texte et
/// l'empreinte. Le client n'a pas à savoir où ces textes vivent sur le serveur.
/// </summary>
public sealed record TexteAAccepter(
    [property: JsonPropertyName("document")] string Document,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("enVigueurLe")] DateOnly EnVigueurLe,
    [property: JsonPropertyName("langue")] string Langue,
    [property: JsonPropertyName("contenu")] string Contenu,
    [property: JsonPropertyName("empreinte")] string? Empreinte,
    [property: JsonPropertyName("versionDejaAcceptee")] string? VersionDejaAcceptee);

/// <summary>
/// Ce que le Launcher reçoit sur la voie ouverte (<see cref="ContratDesAcceptations.Route"/>) :
/// ce qui reste à accepter et ce qui a déjà été pris.
/// </summary>
public sealed record EtatDesAcceptations(
    [property: JsonPropertyName("aAccepter")] IReadOnlyList<TexteAAccepter> AAccepter,
    [property: JsonPropertyName("acceptees")] IReadOnlyList<AcceptationEnregistree> Acceptees);
