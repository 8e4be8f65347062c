using System.Collections.Generic;

namespace Localization;

/// <summary>Une clé d'affichage du launcher, dans l'espace <c>Droit.</c>.</summary>
public readonly struct RightKey : System.IEquatable<RightKey>
{
    /// <summary>Préfixe des clés de cet espace.</summary>
    public const string Prefix = "Droit.";

    private readonly string code;

    /// <summary>Crée une clé à partir de son code stable.</summary>
    public RightKey(string cle)
    {
        System.ArgumentNullException.ThrowIfNull(cle, Resources.StringTable.StringSlot1071());
        if (!cle.StartsWith(Resources.StringTable.ru(), System.StringComparison.Ordinal))
            throw new System.ArgumentException(Resources.StringTable.aEr(), Resources.StringTable.StringSlot1071());

        code = cle;
    }

    /// <summary>Clé de la section « Dons ».</summary>
    public static RightKey Dons => dons;

    /// <summary>Clé de la section « Support ».</summary>
    public static RightKey Support => support;

    /// <summary>Clé de la section « Accord de test ».</summary>
    public static RightKey AccordDeTest => accordDeTest;

    /// <summary>Toutes les clés du catalogue.</summary>
    public static IReadOnlyList<RightKey> Toutes => toutes;

    /// <summary>Code stable de la clé.</summary>
    public string Cle => code;

    /// <summary>Libellé par défaut de la clé.</summary>
    public string Francais => Localizer.TranslateDefault(Cle);

    /// <summary>Libellé traduit dans la langue courante.</summary>
    public string Affiche => Localizer.Translate(Cle);

    /// <summary>Vrai quand la clé doit retomber sur son libellé par défaut.</summary>
    public bool EnFrancaisFauteDeRelecture => Localizer.NeedsFallback(Cle);

    /// <summary>Le relevé contient-il une entrée pour ce couple source et cible ?</summary>
    /// <param name="adresseSource">Adresse de la page source.</param>
    /// <param name="cleSource">Clé dans la page source.</param>
    /// <param name="adresseCible">Adresse de la page cible.</param>
    /// <param name="cleCible">Clé dans la page cible.</param>
    /// <param name="relus">Entrées du relevé.</param>
    /// <returns>Vrai quand l'entrée figure dans le relevé.</returns>
    public static bool ContainsEntry(
        string adresseSource, string cleSource,
        string adresseCible, string cleCible,
        IEnumerable<(string Source, string SourceCle, string Cible, string CibleCle)> relus)
    {
        System.ArgumentNullException.ThrowIfNull(relus, Resources.StringTable.aES());
        foreach (var (source, sourceCle, cible, cleC) in relus)
            if (string.Equals(source, adresseSource, System.StringComparison.Ordinal)
                && string.Equals(sourceCle, cleSource, System.StringComparison.Ordinal)
                && string.Equals(cible, adresseCible, System.StringComparison.Ordinal)
                && string.Equals(cleC, cleCible, System.StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var bld = new System.Text.StringBuilder();
        bld.Append(Resources.StringTable.aEs());
        bld.Append(Resources.StringTable.StringAt536());
        if (PrintMembers(bld)) bld.Append(' ');
        bld.Append('}');
        return bld.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder bld)
    {
        bld.Append(Resources.StringTable.aET()); bld.Append((object)Cle);
        bld.Append(Resources.StringTable.OO()); bld.Append((object)Francais);
        bld.Append(Resources.StringTable.aEt()); bld.Append((object)Affiche);
        bld.Append(Resources.StringTable.aEU()); bld.Append(EnFrancaisFauteDeRelecture.ToString());
        return true;
    }

#pragma warning disable CS1591

    public static bool operator !=(RightKey left, RightKey right) { return !(left == right); }
    public static bool operator ==(RightKey left, RightKey right) { return left.Equals(right); }
    public override int GetHashCode() { return System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(code); }
    public override bool Equals(object? obj) { return obj is RightKey && Equals((RightKey)obj); }
    public bool Equals(RightKey other) { return System.Collections.Generic.EqualityComparer<string>.Default.Equals(code, other.code); }
#pragma warning restore CS1591

    private static readonly RightKey dons = new(Resources.StringTable.StringAt496());
    private static readonly RightKey support = new(Resources.StringTable.StringAt582());
    private static readonly RightKey accordDeTest = new(Resources.StringTable.CachedString231());
    private static readonly IReadOnlyList<RightKey> toutes = new ReadOnlyWrapper<RightKey>(new RightKey[]
    {
        Dons,
        Support,
        AccordDeTest,
    });
}
