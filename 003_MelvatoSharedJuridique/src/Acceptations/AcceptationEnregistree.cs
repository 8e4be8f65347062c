using System.Text.Json.Serialization;

namespace Melvato.Shared.Juridique.Acceptations;

/// <summary>
/// Une acceptation, relue : l'intitulé que portait la demande et l'instant retenu par le serveur.
/// </summary>
public sealed record AcceptationEnregistree(
    [property: JsonPropertyName("document")] string Document,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("langue")] string Langue,
    [property: JsonPropertyName("accepteeLe")] DateTimeOffset AccepteeLe);
