using System.Text.Json.Serialization;
using RennoNo.Services;

namespace Auth;

/// <summary>État du compte tel que le serveur le décrit : double authentification, faction, majorité.</summary>
public sealed record Account
{
    public bool TwoFactorEnabled { get; init; }

    /// <summary>Codes de secours restants, <c>null</c> sans double authentification.</summary>
    public int? CodesDeSecoursRestants { get; init; }

    /// <summary>La faction telle que lue, <c>null</c> si le compte n'en a pas.</summary>
    [JsonPropertyName("faction")]
    public FactionDuCompte? FactionLue { get; init; }

    [JsonIgnore]
    public FactionDuCompte Faction
    {
        get => FactionLue ?? FactionDuCompte.Inconnue;
        init => FactionLue = value;
    }

    public MajoriteDuCompte Majorite { get; init; }

    public bool DiscordLie { get; init; }

    /// <summary>Un compte dont on ne sait encore rien.</summary>
    public static Account Empty() => new();
}
