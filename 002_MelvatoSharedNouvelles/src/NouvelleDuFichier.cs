namespace Melvato.Shared.Nouvelles;

/// <summary>La nouvelle d'un fichier, dans ses deux langues.</summary>
/// <remarks>
///   Lue à la main dans <see cref="FichierDesNouvelles"/>, qui n'écarte que l'entrée de forme
///   inattendue.
/// </remarks>
public sealed record NouvelleDuFichier
{
    public NouvelleDuFichier(DateOnly Date, TexteDeLaNouvelle Francais, TexteDeLaNouvelle Anglais)
    {
        this.Date = Date;
        this.Francais = Francais;
        this.Anglais = Anglais;
    }

    /// <summary>Le jour, <c>AAAA-MM-JJ</c>.</summary>
    public DateOnly Date { get; init; }

    /// <summary>La version française.</summary>
    public TexteDeLaNouvelle Francais { get; init; }

    /// <summary>La version anglaise.</summary>
    public TexteDeLaNouvelle Anglais { get; init; }

    /// <summary>L'identifiant de la nouvelle, unique dans le fichier.</summary>
    public string? Id { get; init; }

    /// <summary>La sorte de la nouvelle.</summary>
    public string? Sorte { get; init; }

    /// <summary>Le numéro de version, de deux à quatre segments.</summary>
    public string? Version { get; init; }

    /// <summary>
    ///   Le produit à qui la nouvelle s'adresse : <see cref="FichierDesNouvelles.ProduitJeu"/> ou
    ///   <see cref="FichierDesNouvelles.ProduitLauncher"/>, nulle pour les deux.
    /// </summary>
    public string? Produit { get; init; }

    /// <summary>Vrai quand la nouvelle est à la une, faux par défaut.</summary>
    public bool ALaUne { get; init; }

    /// <summary>L'anglais quand la langue demandée est <c>"en"</c>, le français sinon.</summary>
    public TexteDeLaNouvelle Dans(string langue) =>
        string.Equals(langue, "en", StringComparison.Ordinal) ? Anglais : Francais;

    /// <summary>Déconstruction en date et textes des deux langues.</summary>
    public void Deconstruct(out DateOnly Date, out TexteDeLaNouvelle Francais, out TexteDeLaNouvelle Anglais)
    {
        Date = this.Date;
        Francais = this.Francais;
        Anglais = this.Anglais;
    }
}
