/*
 * Describes a launcher update as a record mapped to JSON and passes the check outcome to the UI.
 * The banner picks one of two translated templates by status and fills it with the error text, or
 * an empty string when there is none.
 */
using System.Text.Json.Serialization;
using Localization;
using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>Manifeste de mise à jour du launcher.</summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("releaseNotes")] string ReleaseNotes)
{
    /// <summary>
    /// Kind and Channel sit outside the positional constructor, so a manifest without them still
    /// deserializes and leaves them null.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("channel")]
    public string? Channel { get; init; }
}

/// <summary>Résultat de la vérification publiée pour l'UI.</summary>
public sealed record UpdateResult(UpdateStatus Status, string? Error, UpdateManifest? Manifest)
{
    /// <summary>Message du bandeau, traduit selon le statut.</summary>
    public string AvisDuBandeau => Localizer.TranslateFormat(
        Status == UpdateStatus.ShaMismatch ? StringTable.CachedText1433() : StringTable.CachedText1432(),
        new object[] { Error ?? string.Empty });
}
