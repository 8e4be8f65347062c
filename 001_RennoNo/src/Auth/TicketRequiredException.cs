namespace Auth;

/// <summary>
/// Le serveur refuse le ticket de jeu tant que l'accord des testeurs n'est pas accepté.
/// </summary>
public sealed class TicketRequiredException : Exception
{
    public TicketRequiredException()
    {
    }

    public TicketRequiredException(string message) : base(message)
    {
    }

    public TicketRequiredException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
