/*
 * Declares the JSON shapes exchanged with the support service: the request the launcher sends, the
 * acknowledgment carrying the receipt time, and the error body holding a machine code. Each
 * property's JSON name is pinned by attribute, and the account identifier may be omitted,
 * defaulting to null.
 */
using System;
using System.Text.Json.Serialization;

namespace Melvato.Shared.Juridique.Support;

/// <summary>La demande du launcher au support.</summary>
public sealed record DemandeAuSupport(
    [property: JsonPropertyName("idDeLEnvoi")] string IdDeLEnvoi,
    [property: JsonPropertyName("sujet")] string Sujet,
    [property: JsonPropertyName("adresse")] string Adresse,
    [property: JsonPropertyName("adresseDeReponse")] string AdresseDeReponse,
    [property: JsonPropertyName("pseudo")] string Pseudo,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("langue")] string Langue,
    [property: JsonPropertyName("versionDuLauncher")] string VersionDuLauncher,
    [property: JsonPropertyName("versionDuJeu")] string VersionDuJeu,
    [property: JsonPropertyName("identifiantDuCompte")] string? IdentifiantDuCompte = null)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would list every property, so formatting or
    /// logging a request yields only the type name and none of the address, pseudo or message.
    /// </summary>
    public override string ToString() => nameof(DemandeAuSupport);
}

/// <summary>L'accusé de réception du support.</summary>
public sealed record DemandeAuSupportRecue(
    [property: JsonPropertyName("recueLe")] DateTimeOffset RecueLe);

/// <summary>Le corps d'erreur : un code machine.</summary>
public sealed record RefusDuSupport(
    [property: JsonPropertyName("code")] string Code);
