using System.Text.Json.Serialization;

namespace RennoNo.Services;

/// <summary>
/// Manifest du jeu publié en JSON sur le CDN.
/// </summary>
public sealed record GameManifest(
    [property: JsonPropertyName("version")]       string Version,
    [property: JsonPropertyName("channel")]       string Channel,
    [property: JsonPropertyName("filename")]      string Filename,
    [property: JsonPropertyName("sha256")]        string Sha256,
    [property: JsonPropertyName("sizeBytes")]     long SizeBytes,
    [property: JsonPropertyName("executablePath")] string ExecutablePath,
    [property: JsonPropertyName("releaseNotes")]  string ReleaseNotes,
    [property: JsonPropertyName("isMandatory")]   bool IsMandatory);
