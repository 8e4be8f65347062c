using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>
/// Motif structuré d'un refus, accompagné des paramètres nécessaires au reste du message.
/// </summary>
/// <param name="Motif">Motif du refus.</param>
/// <param name="Arguments">Paramètres du message.</param>
public sealed record RefusalReason(
    MotifDeRefus Motif,
    IReadOnlyList<string> Arguments)
{
    public static RefusalReason Create(MotifDeRefus motif, params string[] arguments)
    {
        return new RefusalReason(motif, arguments);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        if (Arguments.Count == 0)
        {
            return Motif.ToString();
        }

        return $"{Motif}{StringTable.CachedString68()}{string.Join(StringTable.CachedString160(), Arguments)}{StringTable.StringSlot877()}";
    }
}

/// <summary>
/// Exception levée quand un fichier du lanceur ne peut pas être lu tel qu'il est, avec un motif
/// structuré et les paramètres nécessaires au reste de la phrase.
/// </summary>
public sealed partial class RefusalException : IOException
{
    private readonly RefusalReason _refus;

    public RefusalException() : this(RefusalReason.Create(MotifDeRefus.Illisible, Array.Empty<string>()))
    {
    }

    public RefusalException(string message) : base(message)
    {
        _refus = RefusalReason.Create(MotifDeRefus.Illisible, Array.Empty<string>());
    }

    public RefusalException(string message, Exception innerException) : base(message, innerException)
    {
        _refus = RefusalReason.Create(MotifDeRefus.Illisible, Array.Empty<string>());
    }

    public RefusalException(RefusalReason refus) : base(refus.ToString())
    {
        _refus = refus;
    }

    public RefusalException(MotifDeRefus motif, params string[] arguments) : this(RefusalReason.Create(motif, arguments))
    {
    }

    public RefusalReason Refus => _refus;
}
