using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace RennoNo.Controls;

/// <summary>
/// Une pile horizontale de pieces, de gauche a droite.
/// La largeur de chaque piece est abstraite dans <see cref="PieceDeLaPile"/>, et la distribution
/// dans la suite pure <see cref="PileDeLaBarreChoix"/>.
///
/// Une piece qui ne tient pas dans la place disponible est mise hors de la surface et sort de la
/// navigation au clavier.
/// </summary>
public sealed class PileDeLaBarre : Panel
{
    /// <summary>L'ordre de preference d'une piece : les rangs 0 et moins sont toujours montres, les autres par rang croissant.</summary>
    public static readonly AttachedProperty<int> RangProperty =
        AvaloniaProperty.RegisterAttached<PileDeLaBarre, Control, int>("Rang", 0);

    /// <summary>La piece s'allonge jusqu'a sa largeur maximale au lieu de garder sa largeur mesuree.</summary>
    public static readonly AttachedProperty<bool> ExtensibleProperty =
        AvaloniaProperty.RegisterAttached<PileDeLaBarre, Control, bool>("Extensible");

    /// <summary>La piece ne se montre que si la precedente est montree.</summary>
    public static readonly AttachedProperty<bool> AvecLaPrecedenteProperty =
        AvaloniaProperty.RegisterAttached<PileDeLaBarre, Control, bool>("AvecLaPrecedente");

    /// <summary>
    /// La largeur minimale de la piece quand les places sont donnees.
    /// Une piece plus large garde sa propre largeur.
    /// </summary>
    public static readonly AttachedProperty<double> PlaceFixeProperty =
        AvaloniaProperty.RegisterAttached<PileDeLaBarre, Control, double>("PlaceFixe");

    /// <summary>La piece est un trait de separation.</summary>
    public static readonly AttachedProperty<bool> SeparateurProperty =
        AvaloniaProperty.RegisterAttached<PileDeLaBarre, Control, bool>("Separateur");

    /// <summary>L'ecart entre deux pieces montrees. Voyez <see cref="EcartDuSeparateur"/> pour le trait.</summary>
    public static readonly StyledProperty<double> EcartProperty =
        AvaloniaProperty.Register<PileDeLaBarre, double>(nameof(Ecart), 10.0,
            defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// L'ecart entre un trait et la piece qui suit.
    /// NaN pour reprendre <see cref="Ecart"/>.
    /// </summary>
    public static readonly StyledProperty<double> EcartDuSeparateurProperty =
        AvaloniaProperty.Register<PileDeLaBarre, double>(nameof(EcartDuSeparateur), double.NaN,
            defaultBindingMode: BindingMode.OneWay);

    // Le decalage qui met une piece non montree hors de la surface.
    private const int Loin = 100_000;

    private readonly Dictionary<Control, (double X, double L)> _montrees = new();

    // Les pieces mises hors de la navigation au clavier, avec de quoi les y remettre.
    private readonly Dictionary<Control, IDisposable?> _horsTab = new();

    static PileDeLaBarre()
    {
        AffectsMeasure<PileDeLaBarre>(EcartProperty, EcartDuSeparateurProperty);
        AffectsParentMeasure<PileDeLaBarre>(RangProperty, ExtensibleProperty,
            AvecLaPrecedenteProperty, PlaceFixeProperty, SeparateurProperty);
        ClipToBoundsProperty.OverrideDefaultValue<PileDeLaBarre>(true);
    }

    /// <inheritdoc cref="EcartProperty"/>
    public double Ecart
    {
        get => GetValue(EcartProperty);
        set => SetValue(EcartProperty, value);
    }

    /// <inheritdoc cref="EcartDuSeparateurProperty"/>
    public double EcartDuSeparateur
    {
        get => GetValue(EcartDuSeparateurProperty);
        set => SetValue(EcartDuSeparateurProperty, value);
    }

    /// <summary>La largeur des pieces de rang 0 et moins, hors traits, avec leurs ecarts.</summary>
    public double LargeurEssentielle { get; private set; }

    /// <summary>La largeur que prendrait la pile aux textes, la place etant illimitee.</summary>
    public double LargeurAuxTextes { get; private set; }

    /// <summary>
    /// Vrai si la derniere mesure a retenu les places fixes et les traits plutot que les seules
    /// largeurs des textes.
    /// </summary>
    public bool PlacesDonnees { get; private set; }

    /// <summary>L'ecart apres un trait : <see cref="EcartDuSeparateur"/>, ou <see cref="Ecart"/> s'il vaut NaN.</summary>
    private double EcartApresUnSeparateur => double.IsNaN(EcartDuSeparateur) ? Ecart : EcartDuSeparateur;

    public static int GetRang(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(RangProperty);
    }

    public static void SetRang(Control element, int valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(RangProperty, valeur);
    }

    public static bool GetExtensible(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(ExtensibleProperty);
    }

    public static void SetExtensible(Control element, bool valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ExtensibleProperty, valeur);
    }

    public static bool GetAvecLaPrecedente(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(AvecLaPrecedenteProperty);
    }

    public static void SetAvecLaPrecedente(Control element, bool valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(AvecLaPrecedenteProperty, valeur);
    }

    public static double GetPlaceFixe(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(PlaceFixeProperty);
    }

    public static void SetPlaceFixe(Control element, double valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PlaceFixeProperty, valeur);
    }

    public static bool GetSeparateur(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(SeparateurProperty);
    }

    public static void SetSeparateur(Control element, bool valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(SeparateurProperty, valeur);
    }

    /// <summary>Vrai si <paramref name="piece"/> est montree par la derniere mesure.</summary>
    public bool EstMontree(Control? piece) => piece is not null && _montrees.ContainsKey(piece);

    protected override Size MeasureOverride(Size availableSize)
    {
        var enfants = new List<Control>();
        var pieces = new List<PieceDeLaPile>();
        double hauteur = 0;
        foreach (var enfant in Children)
        {
            enfant.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            if (!enfant.IsVisible)
                continue;

            hauteur = Math.Max(hauteur, enfant.DesiredSize.Height);
            bool extensible = GetExtensible(enfant);
            double apres = extensible ? Math.Max(0, enfant.MinWidth) : enfant.DesiredSize.Width;
            double auPlus = extensible && double.IsFinite(enfant.MaxWidth) ? enfant.MaxWidth : apres;
            enfants.Add(enfant);
            pieces.Add(new PieceDeLaPile(apres, GetRang(enfant), auPlus,
                PlaceFixe: GetPlaceFixe(enfant),
                AvecLaPrecedente: GetAvecLaPrecedente(enfant),
                Separateur: GetSeparateur(enfant)));
        }

        var essentielles = pieces.Where(p => p.Rang <= 0 && !p.Separateur).ToList();
        LargeurEssentielle = essentielles.Sum(p => p.Largeur) + Math.Max(0, essentielles.Count - 1) * Ecart;
        LargeurAuxTextes = PileDeLaBarreChoix.LargeurAuxTextes(pieces, Ecart);

        var choix = PileDeLaBarreChoix.ChoisirAvecLesPlaces(pieces, availableSize.Width, Ecart,
            EcartApresUnSeparateur);
        PlacesDonnees = choix.PlacesDonnees;
        var abscisses = PileDeLaBarreChoix.Abscisses(pieces, choix.Largeurs, Ecart, EcartApresUnSeparateur);

        _montrees.Clear();
        double droite = 0;
        for (int i = 0; i < enfants.Count; i++)
        {
            if (choix.Largeurs[i] < 0)
                continue;
            _montrees[enfants[i]] = (abscisses[i], choix.Largeurs[i]);
            droite = abscisses[i] + choix.Largeurs[i];
        }
        return new Size(droite, hauteur);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var enfant in Children)
        {
            if (_montrees.TryGetValue(enfant, out var geo))
            {
                enfant.Arrange(new Rect(geo.X, 0, geo.L, finalSize.Height));
                KeyboardNavigation.SetTabNavigation(enfant, KeyboardNavigationMode.Continue);
                if (_horsTab.Remove(enfant, out var jeton))
                    jeton?.Dispose();
            }
            else
            {
                // Hors de la surface, et hors de la navigation au clavier.
                enfant.Arrange(new Rect(finalSize.Width + Loin, 0, enfant.DesiredSize.Width, finalSize.Height));
                KeyboardNavigation.SetTabNavigation(enfant, KeyboardNavigationMode.None);
                if (!_horsTab.ContainsKey(enfant))
                    _horsTab[enfant] = enfant.SetValue(KeyboardNavigation.IsTabStopProperty, false, BindingPriority.Animation);
            }
        }
        return finalSize;
    }
}

/// <summary>Une piece telle que la voit la pile : une largeur et ses priorites, sans plus.</summary>
/// <param name="Largeur">La largeur de la piece, enfant deja mesure.</param>
/// <param name="Rang">Le rang de preference : 0 et moins toujours montres, les autres par rang croissant.</param>
/// <param name="AuPlus">La largeur au-dela de laquelle la piece ne s'allonge pas.</param>
/// <param name="PlaceFixe">
/// La largeur minimale de la piece quand les places sont donnees. Plus petite que sa largeur, elle
/// est sans effet.
/// </param>
/// <param name="AvecLaPrecedente">La piece ne se montre que si la precedente est montree.</param>
/// <param name="Separateur">La piece est un trait de separation.</param>
public readonly record struct PieceDeLaPile(double Largeur, int Rang, double AuPlus,
    double PlaceFixe = 0, bool AvecLaPrecedente = false, bool Separateur = false);

/// <summary>
/// Le resultat d'un choix : les largeurs des pieces,
/// et si les places fixes et les traits ont ete retenus.
/// </summary>
/// <param name="Largeurs">La largeur de chaque piece, ou negatif pour une piece non montree.</param>
/// <param name="PlacesDonnees">Vrai si le choix suit les places fixes et les traits, faux s'il suit les seuls textes.</param>
public readonly record struct ChoixDeLaPile(IReadOnlyList<double> Largeurs, bool PlacesDonnees);

/// <summary>
/// Le calcul pur de la place que prend chaque piece d'une <see cref="PileDeLaBarre"/>, sans rendu.
/// Les memes entrees donnent les memes sorties.
/// </summary>
public static class PileDeLaBarreChoix
{
    /// <summary>Les largeurs que prennent les pieces dans la place donnee.</summary>
    /// <param name="pieces">
    /// Les pieces en ordre : la largeur de chacune, son rang, et la largeur au-dela de
    /// laquelle elle ne s'allonge pas.
    /// </param>
    /// <param name="place">La largeur disponible pour l'ensemble.</param>
    /// <param name="ecart">L'espacement horizontal entre deux pieces montrees.</param>
    /// <returns>
    /// La largeur de chaque piece dans le meme ordre que <paramref name="pieces"/>, ou negatif
    /// pour une piece non montree.
    /// </returns>
    public static double[] Choisir(IReadOnlyList<(double Largeur, int Rang, double AuPlus)> pieces, double place, double ecart)
        => Choisir(pieces, place, ecart, null);

    /// <summary>
    /// Comme <see cref="Choisir(IReadOnlyList{ValueTuple{double,int,double}},double,double)"/>,
    /// plus : <paramref name="avecLaPrecedente"/>[i] dit que la piece i ne se montre que si la
    /// precedente est montree.
    /// </summary>
    public static double[] Choisir(
        IReadOnlyList<(double Largeur, int Rang, double AuPlus)> pieces,
        double place,
        double ecart,
        IReadOnlyList<bool>? avecLaPrecedente)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        if (avecLaPrecedente is not null && avecLaPrecedente.Count != pieces.Count)
            throw new ArgumentException(
                $"{avecLaPrecedente.Count} ne vaut pas le nombre de pieces ({pieces.Count}).",
                nameof(avecLaPrecedente));

        var resultat = Enumerable.Repeat(-1d, pieces.Count).ToArray();
        if (pieces.Count == 0)
            return resultat;

        var prioritaires = Enumerable.Range(0, pieces.Count).Where(i => pieces[i].Rang <= 0).ToList();
        double necessaire = prioritaires.Sum(i => pieces[i].Largeur) + Math.Max(0, prioritaires.Count - 1) * ecart;
        if (necessaire > place + 0.5)
            return resultat;

        foreach (int i in prioritaires)
            resultat[i] = pieces[i].Largeur;

        int placees = prioritaires.Count;
        double reste = place - necessaire;
        foreach (int rang in pieces.Select(p => p.Rang).Where(r => r > 0).Distinct().Order())
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].Rang != rang)
                    continue;
                // Une piece jumelee ne se montre que si la precedente est montree.
                if (avecLaPrecedente?[i] == true && (i == 0 || resultat[i - 1] < 0))
                    continue;
                double cout = pieces[i].Largeur + (placees > 0 ? ecart : 0);
                if (cout > reste + 0.5)
                    continue;
                resultat[i] = pieces[i].Largeur;
                reste -= cout;
                placees++;
            }
        }

        Allonger(pieces.Select(p => p.AuPlus).ToList(), resultat, reste);
        return resultat;
    }

    /// <summary>
    /// Choisit d'abord les largeurs aux textes, puis, si une piece est un trait ou a une place fixe,
    /// les largeurs aux places, retenues si elles tiennent dans <paramref name="place"/> ; la place
    /// restante allonge alors les pieces.
    /// </summary>
    public static ChoixDeLaPile ChoisirAvecLesPlaces(
        IReadOnlyList<PieceDeLaPile> pieces, double place, double ecart, double ecartDuSeparateur)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var auxTextes = AuxTextes(pieces, place, ecart);
        if (!pieces.Any(p => p.Separateur || p.PlaceFixe > 0))
            return new ChoixDeLaPile(auxTextes, false);
        var auxPlaces = AuxPlaces(pieces, auxTextes);
        double largeurMontree = LargeurMontree(pieces, auxPlaces, ecart, ecartDuSeparateur);
        if (largeurMontree > place + 0.5)
            return new ChoixDeLaPile(auxTextes, false);
        Allonger(pieces.Select(p => p.AuPlus).ToList(), auxPlaces, place - largeurMontree);
        return new ChoixDeLaPile(auxPlaces, true);
    }

    /// <summary>La largeur de l'ensemble aux textes, la place etant illimitee.</summary>
    public static double LargeurAuxTextes(IReadOnlyList<PieceDeLaPile> pieces, double ecart)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        return LargeurMontree(pieces, AuxTextes(pieces, double.PositiveInfinity, ecart), ecart, ecart);
    }

    /// <summary>La largeur de l'ensemble : la fin de la derniere piece montree.</summary>
    public static double LargeurMontree(
        IReadOnlyList<PieceDeLaPile> pieces, IReadOnlyList<double> largeurs,
        double ecart, double ecartDuSeparateur)
    {
        double[] abscisses = Abscisses(pieces, largeurs, ecart, ecartDuSeparateur);
        double fin = 0;
        for (int i = 0; i < abscisses.Length; i++)
        {
            if (!double.IsNaN(abscisses[i]))
                fin = abscisses[i] + largeurs[i];
        }
        return fin;
    }

    /// <summary>
    /// Ou poser chaque piece : deux montrees a la suite sont separees de
    /// <paramref name="ecart"/>, ou de <paramref name="ecartDuSeparateur"/> quand la premiere est un trait.
    /// </summary>
    /// <param name="pieces">Les pieces en ordre.</param>
    /// <param name="largeurs">La largeur de chaque piece, negative pour une piece non montree.</param>
    /// <param name="ecart">L'ecart entre une piece et la suivante.</param>
    /// <param name="ecartDuSeparateur">Celui d'un trait a la piece montree qui suit.</param>
    /// <returns>L'abscisse de debut de chaque piece, <see cref="double.NaN"/> pour une piece non montree.</returns>
    public static double[] Abscisses(IReadOnlyList<PieceDeLaPile> pieces, IReadOnlyList<double> largeurs, double ecart, double ecartDuSeparateur)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        ArgumentNullException.ThrowIfNull(largeurs);
        var resultat = Enumerable.Repeat(double.NaN, pieces.Count).ToArray();
        double gauche = 0;
        int derniere = -1;
        for (int i = 0; i < pieces.Count; i++)
        {
            if (largeurs[i] < 0)
                continue;
            if (derniere >= 0)
                gauche += pieces[derniere].Separateur ? ecartDuSeparateur : ecart;
            resultat[i] = gauche;
            gauche += largeurs[i];
            derniere = i;
        }
        return resultat;
    }

    // Le choix sur les textes seuls : les traits n'y entrent pas.
    private static double[] AuxTextes(IReadOnlyList<PieceDeLaPile> pieces, double place, double ecart)
    {
        var resultat = Enumerable.Repeat(-1d, pieces.Count).ToArray();
        var indices = Enumerable.Range(0, pieces.Count).Where(i => !pieces[i].Separateur).ToList();
        var auxPieces = new List<(double Largeur, int Rang, double AuPlus)>(
            indices.Select(i => (pieces[i].Largeur, pieces[i].Rang, pieces[i].AuPlus)));
        double[] dansLeChoix = Choisir(
            auxPieces,
            place, ecart,
            indices.Select(i => pieces[i].AvecLaPrecedente).ToList());
        for (int j = 0; j < indices.Count; j++)
            resultat[indices[j]] = dansLeChoix[j];
        return resultat;
    }

    // Les largeurs aux places des pieces montrees aux textes (negatif pour une piece non montree) ;
    // un trait se montre entre une piece de rang positif deja montree et une suivante de rang
    // positif montree.
    private static double[] AuxPlaces(IReadOnlyList<PieceDeLaPile> pieces, IReadOnlyList<double> auxTextes)
    {
        var resultat = Enumerable.Repeat(-1d, pieces.Count).ToArray();
        bool dansLaSuite = false;
        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].Separateur)
            {
                int k = i + 1;
                if (dansLaSuite && k < pieces.Count && !pieces[k].Separateur
                    && pieces[k].Rang > 0 && auxTextes[k] >= 0)
                    resultat[i] = pieces[i].Largeur;
                continue;
            }
            if (auxTextes[i] < 0)
                continue;
            resultat[i] = Math.Max(pieces[i].Largeur, pieces[i].PlaceFixe);
            dansLaSuite |= pieces[i].Rang > 0;
        }
        return resultat;
    }

    // Allonge les pieces montrees vers leur largeur maximale, du debut a la fin, tant qu'il reste
    // de la place.
    private static void Allonger(IReadOnlyList<double> auPlus, double[] largeurs, double reste)
    {
        for (int i = 0; i < largeurs.Length && reste > 0; i++)
        {
            if (largeurs[i] < 0 || auPlus[i] <= largeurs[i])
                continue;
            double plus = double.IsFinite(reste) ? Math.Min(reste, auPlus[i] - largeurs[i]) : auPlus[i] - largeurs[i];
            largeurs[i] += plus;
            reste -= plus;
        }
    }
}
