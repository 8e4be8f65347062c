/*
 * Lays out a bottom bar in three slots: measure takes each visible child's natural width per slot,
 * packs them with the margins, gap and middle priority into a MesuresDeLaBarre, and lets
 * DispositionDeLaBarre.Calculer decide the widths. The children are then measured again within
 * those widths. Arrange reuses the record and decision kept from the last measure, so it needs a
 * measure pass to have run first.
 */
using Avalonia;
using Avalonia.Controls;

namespace RennoNo.Controls;

/// <summary>
/// Une barre à trois places dont la cohabitation est décidée par <see cref="DispositionDeLaBarre"/>.
/// <see cref="Places"/> en garde le résultat.
/// </summary>
public sealed class BarreDuBas : Panel
{
    /// <summary>
    /// Attached to each child to pick its slot; a child that never sets it goes to the left.
    /// </summary>
    public static readonly AttachedProperty<PlaceDansLaBarre> PlaceProperty =
        AvaloniaProperty.RegisterAttached<BarreDuBas, Control, PlaceDansLaBarre>(
            "Place", PlaceDansLaBarre.Gauche);

    public static readonly StyledProperty<Thickness> RetraitsProperty =
        AvaloniaProperty.Register<BarreDuBas, Thickness>(nameof(Retraits));

    /// <summary>
    /// The gap counted on each side of the middle slot, 16 by default.
    /// </summary>
    public static readonly StyledProperty<double> EcartProperty =
        AvaloniaProperty.Register<BarreDuBas, double>(nameof(Ecart), 16);

    public static readonly StyledProperty<bool> PrioriteAuMilieuProperty =
        AvaloniaProperty.Register<BarreDuBas, bool>(nameof(PrioriteAuMilieu));

    static BarreDuBas()
    {
        AffectsMeasure<BarreDuBas>(RetraitsProperty, EcartProperty, PrioriteAuMilieuProperty);
        // Moving a child to another slot remeasures this bar.
        AffectsParentMeasure<BarreDuBas>(PlaceProperty);
    }

    public Thickness Retraits
    {
        get => GetValue(RetraitsProperty);
        set => SetValue(RetraitsProperty, value);
    }

    public double Ecart
    {
        get => GetValue(EcartProperty);
        set => SetValue(EcartProperty, value);
    }

    public bool PrioriteAuMilieu
    {
        get => GetValue(PrioriteAuMilieuProperty);
        set => SetValue(PrioriteAuMilieuProperty, value);
    }

    public static PlaceDansLaBarre GetPlace(Control element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(PlaceProperty);
    }

    public static void SetPlace(Control element, PlaceDansLaBarre valeur)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PlaceProperty, valeur);
    }

    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride; they are null until the first
    /// measure.
    /// </summary>
    private MesuresDeLaBarre? _mesures;
    private PlacesDeLaBarre? _places;

    public PlacesDeLaBarre? Places => _places;

    protected override Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Chaque élément est d'abord mesuré sans borne de largeur, dans la hauteur de la barre. Un
        // élément invisible ne compte pas.
        var nonBorne = new Size(double.PositiveInfinity, availableSize.Height);

        var gauche = 0d;
        var milieu = 0d;
        var milieuTexte = 0d;
        var milieuEssentiel = 0d;
        var droite = 0d;
        var expressions = 0d;
        var hauteur = 0d;

        foreach (var enfant in Children)
        {
            enfant.Measure(nonBorne);
            // Every child is measured, but an invisible one adds nothing to the widths or the
            // height.
            if (!enfant.IsVisible)
            {
                continue;
            }

            var mesure = enfant.DesiredSize;
            hauteur = Math.Max(hauteur, mesure.Height);

            switch (GetPlace(enfant))
            {
                case PlaceDansLaBarre.Gauche:
                    gauche = Math.Max(gauche, mesure.Width);
                    break;

                case PlaceDansLaBarre.Milieu:
                    var pile = enfant as PileDeLaBarre;
                    // For a PileDeLaBarre the middle keeps three widths: its text width, its
                    // natural width and its essential width; any other control counts its natural
                    // width for all three.
                    milieu = Math.Max(milieu, pile?.LargeurAuxTextes ?? mesure.Width);
                    milieuTexte = Math.Max(milieuTexte, mesure.Width);
                    milieuEssentiel = Math.Max(milieuEssentiel, pile?.LargeurEssentielle ?? mesure.Width);
                    break;

                default:
                    droite = Math.Max(droite, mesure.Width);
                    // Every place other than Gauche and Milieu lands on the right side, whose
                    // essential width is also kept.
                    expressions = Math.Max(expressions, (enfant as PileDeLaBarre)?.LargeurEssentielle ?? mesure.Width);
                    break;
            }
        }

        // La largeur voulue est celle de la mesure quand elle est bornée ; sinon, la somme des places
        // à leur plus large forme, des écarts et des retraits.
        var voulue = double.IsFinite(availableSize.Width) ? availableSize.Width
            : Retraits.Left + gauche + Ecart + Math.Max(milieu, milieuTexte) + Ecart
                + droite + Retraits.Right;

        // Worked example with unbounded width: margins 8 and 8, left 100, gap 16, middle 200 with
        // text 180, right 120 give a wanted width of 8+100+16+200+16+120+8 = 468.
        _mesures = new MesuresDeLaBarre(
            voulue, Retraits.Left, Retraits.Right, gauche, milieu, milieuEssentiel,
            droite, Ecart, PrioriteAuMilieu, expressions, milieuTexte);
        _places = DispositionDeLaBarre.Calculer(_mesures);

        // Chaque élément est remesuré dans la place que la décision lui a laissée.
        foreach (var enfant in Children)
        {
            switch (GetPlace(enfant))
            {
                case PlaceDansLaBarre.Gauche:
                    // Only the width is narrowed to the decided slot; the height stays the one
                    // offered to the bar.
                    enfant.Measure(new Size(_places.Gauche, availableSize.Height));
                    break;
                case PlaceDansLaBarre.Milieu:
                    enfant.Measure(new Size(_places.PlaceDuMilieu, availableSize.Height));
                    break;
                default:
                    enfant.Measure(new Size(_places.Droite, availableSize.Height));
                    break;
            }
        }

        // The height is that of the tallest visible child.
        return new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : voulue,
            hauteur);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // La largeur que les éléments de gauche et du milieu occupent réellement.
        var gauche = 0d;
        var milieu = 0d;

        foreach (var enfant in Children)
        {
            switch (GetPlace(enfant))
            {
                case PlaceDansLaBarre.Gauche:
                    gauche = Math.Max(gauche, enfant.DesiredSize.Width);
                    break;
                case PlaceDansLaBarre.Milieu:
                    milieu = Math.Max(milieu, enfant.DesiredSize.Width);
                    break;
            }
        }

        // Arrange updates the record kept from measure in place: the final width replaces the
        // measured one and the decided right width replaces the natural one before the middle's
        // start is computed.
        var mesures = _mesures!;
        mesures.Largeur = finalSize.Width;
        mesures.Droite = _places!.Droite;
        // The middle's start uses the widths the left and middle children actually took in their
        // remeasure, not the slots they were given.
        var debutDuMilieu = DispositionDeLaBarre.Abscisse(mesures, gauche, milieu);

        foreach (var enfant in Children)
        {
            // The middle child gets its measured width only when the decision left it room,
            // otherwise a zero-width rectangle. A right child is pinned to the right margin but
            // never starts left of the left margin; with width 400, right margin 8 and right slot
            // 120 it starts at 272.
            var place = enfant switch
            {
                _ when GetPlace(enfant) == PlaceDansLaBarre.Gauche
                    => new Rect(Retraits.Left, 0, _places.Gauche, finalSize.Height),

                _ when GetPlace(enfant) == PlaceDansLaBarre.Milieu
                    => new Rect(
                        debutDuMilieu, 0,
                        _places.PlaceDuMilieu > 0 ? milieu : 0,
                        finalSize.Height),

                _ => new Rect(
                    Math.Max(Retraits.Left, finalSize.Width - Retraits.Right - _places.Droite), 0,
                    _places.Droite, finalSize.Height),
            };

            enfant.Arrange(place);
        }

        return finalSize;
    }
}
