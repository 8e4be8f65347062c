using System.Diagnostics;

namespace Launcher;

/// <summary>
/// Démarre le jeu avec son ticket de session, passé en seul argument.
/// </summary>
public static class GameLauncher
{
    /// <summary>Longueur au-delà de laquelle un ticket n'est pas passé au jeu.</summary>
    public const int TicketAuPlus = 4096;

    /// <summary>
    /// Vrai pour un ticket non vide, borné, fait seulement des caractères d'un jeton (base64url,
    /// points) : rien qui puisse se lire comme un autre argument.
    /// </summary>
    public static bool IsValidTicket(string? ticket)
        => !string.IsNullOrEmpty(ticket)
            && ticket.Length <= TicketAuPlus
            && ticket[0] != '-'
            && ticket.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~' or '+' or '/' or '=');

    /// <summary>
    /// Démarre <paramref name="exe"/> dans son dossier avec le ticket ; faux quand aucun
    /// processus ne part ou que le ticket n'est pas valide.
    /// </summary>
    public static bool Start(string exe, string ticket)
    {
        if (!IsValidTicket(ticket) || !File.Exists(exe))
        {
            return false;
        }

        var depart = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
        };
        depart.ArgumentList.Add(ticket);
        using var processus = Process.Start(depart);
        return processus is not null;
    }
}
