namespace Launcher.Core;
using System.Net;
using System.Net.Http;

/// <summary>
/// Erreur remontee par le serveur, avec son code court et le detail optionnel.
/// </summary>
public sealed class ApiException : HttpRequestException
{
    public string? Code { get; }

    public string? Detail { get; }

    /// <summary>L'attente demandee par le serveur (Retry-After), s'il en a donne une.</summary>
    public TimeSpan? Attente { get; init; }

    public ApiException()
        : base("[API/launcher-modern.api-request-failed]")
    {
    }

    public ApiException(string message) : base(message)
    {
    }

    public ApiException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public ApiException(HttpStatusCode statut, string? code, string? detail)
        : base(Message(statut, code, detail), null, statut)
    {
        Code = code;
        Detail = detail;
    }

    private static string Message(HttpStatusCode statut, string? code, string? detail)
    {
        return $"[API/launcher-modern.api-request-failed-status] {(int)statut}" +
               (string.IsNullOrEmpty(code) ? string.Empty : $" code={code}") +
               (string.IsNullOrEmpty(detail) ? string.Empty : $" detail={detail}");
    }
}
