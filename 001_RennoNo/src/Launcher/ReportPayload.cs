/*
 * Builds the crash report that Logger.EnregistrerFatal writes as JSON into its pending folder,
 * under the property names set here. Construire passes both the message and the full exception
 * text through PathRedactor.Redact, then stamps the launcher version, the OS description and the
 * current UTC time.
 */
using System.Text.Json.Serialization;

namespace Launcher;

/// <summary>Le rapport de plantage publié sur <c>/v1/launcher/audit</c>, chemins personnels masqués.</summary>
public sealed record ReportPayload(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("stack")] string Stack,
    [property: JsonPropertyName("context")] string Contexte,
    [property: JsonPropertyName("isTerminating")] bool IsTerminating,
    [property: JsonPropertyName("launcherVersion")] string LauncherVersion,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("occurredAt")] DateTimeOffset Survenu)
{
    public static ReportPayload Construire(Exception ex, string contexte, bool isTerminating)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // FullName can be null, so the short type name is used in its place.
        return new(ex.GetType().FullName ?? ex.GetType().Name, PathRedactor.Redact(ex.Message),
            PathRedactor.Redact(ex.ToString()), contexte, isTerminating, LauncherConstants.LauncherVersion,
            Environment.OSVersion.ToString(), DateTimeOffset.UtcNow);
    }
}
