namespace Launcher.Core;

/// <summary>
/// Erreur d'etat du moteur audio.
/// </summary>
public sealed class AudioStateException : InvalidOperationException
{
    /// <summary>
    /// Cree l'erreur sans diagnostic.
    /// </summary>
    public AudioStateException()
    {
    }

    /// <summary>
    /// Cree l'erreur avec un diagnostic lisible.
    /// </summary>
    public AudioStateException(string message) : base(message)
    {
    }

    /// <summary>
    /// Cree l'erreur avec un diagnostic et une cause.
    /// </summary>
    public AudioStateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
