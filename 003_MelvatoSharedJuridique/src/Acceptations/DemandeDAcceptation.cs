using System.Text.Json.Serialization;

namespace Melvato.Shared.Juridique.Acceptations;

/// <summary>
/// Ce que le Launcher envoie pour accepter un texte. Il renvoie l'intitulé et l'empreinte que le serveur
/// lui a montrés.
/// Un champ manquant désérialise à null ou faux, et le serveur juge à partir de là.
/// </summary>
public sealed record DemandeDAcceptation(
    [property: JsonPropertyName("document")] string? Document,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("langue")] string? Langue,
    [property: JsonPropertyName("empreinte")] string? Empreinte,
    [property: JsonPropertyName("ecarts_acceptes")] bool EcartsAcceptes,
    [property: JsonPropertyName("version_du_launcher")] string? VersionDuLauncher);
