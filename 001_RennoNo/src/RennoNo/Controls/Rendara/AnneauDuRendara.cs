using App.Effects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RennoNo.Effets.Rendara;
using SkiaSharp;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// L'anneau autour de l'emblème du rendara : une piste éteinte, un chrono qui se remplit avec la
/// progression, ou l'anneau allumé tout entier ; dessiné d'après <see cref="RingMath"/>.
/// </summary>
public sealed class AnneauDuRendara : Control
{
    /// <summary>L'or du rendara.</summary>
    public static readonly SKColor Or = new(0xE2, 0xAC, 0x48);

    public static readonly StyledProperty<EtatDeLAnneau> EtatProperty =
        AvaloniaProperty.Register<AnneauDuRendara, EtatDeLAnneau>(nameof(Etat));

    public static readonly StyledProperty<double> ProgressionProperty =
        AvaloniaProperty.Register<AnneauDuRendara, double>(nameof(Progression), -1d);

    static AnneauDuRendara()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<AnneauDuRendara>(false);
        AffectsRender<AnneauDuRendara>(EtatProperty, ProgressionProperty);
    }

    public EtatDeLAnneau Etat
    {
        get => GetValue(EtatProperty);
        set => SetValue(EtatProperty, value);
    }

    public double Progression
    {
        get => GetValue(ProgressionProperty);
        set => SetValue(ProgressionProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        double echelle = RingMath.NormalizedSize(Bounds.Size);
        if (echelle <= 0)
            return;

        Point centre = new(Bounds.Width / 2, Bounds.Height / 2);
        double rayon = RingMath.RingRadius * echelle;
        Color or = Color.FromRgb(Or.Red, Or.Green, Or.Blue);

        Pen piste = new(new SolidColorBrush(or, 0.22), RingMath.ThinStrokeWidth * echelle);
        context.DrawEllipse(null, piste, centre, rayon, rayon);

        double part = RingMath.ProgressFor(Etat, Progression);
        if (part <= 0)
            return;

        Pen plein = new(new SolidColorBrush(or), RingMath.ThickStroke * echelle, lineCap: PenLineCap.Round);
        if (part >= 1)
        {
            context.DrawEllipse(null, plein, centre, rayon, rayon);
            return;
        }

        Point debut = centre + RingMath.PointOnRing(0, rayon);
        Point fin = centre + RingMath.PointOnRing(part, rayon);
        StreamGeometry arc = new();
        using (StreamGeometryContext trace = arc.Open())
        {
            trace.BeginFigure(debut, false);
            trace.ArcTo(fin, new Size(rayon, rayon), 0, part > 0.5, SweepDirection.Clockwise);
            trace.EndFigure(false);
        }
        context.DrawGeometry(null, plein, arc);
    }
}
