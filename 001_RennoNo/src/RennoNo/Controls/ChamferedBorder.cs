/*
 * Draws a decorator whose top-left and bottom-right corners are cut off diagonally.
 * ArrangeOverride builds the cut outline at the arranged size, stores it and sets it as Clip, so
 * the child is clipped to the same shape. Render reuses that stored outline for the background and
 * builds inset copies for the border and the focus ring, with Construire as the one shape builder
 * for both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RennoNo.Controls;
public class ChamferedBorder : Decorator
{
    public static readonly StyledProperty<double> CutProperty =
        AvaloniaProperty.Register<ChamferedBorder, double>(nameof(Cut), 12);

    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<ChamferedBorder, IBrush?>(nameof(Background));

    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        AvaloniaProperty.Register<ChamferedBorder, IBrush?>(nameof(BorderBrush));

    public static readonly StyledProperty<double> BorderThicknessProperty =
        AvaloniaProperty.Register<ChamferedBorder, double>(nameof(BorderThickness), 0);

    public static readonly StyledProperty<IBrush?> FocusRingBrushProperty =
        AvaloniaProperty.Register<ChamferedBorder, IBrush?>(nameof(FocusRingBrush));

    public static readonly StyledProperty<double> FocusRingThicknessProperty =
        AvaloniaProperty.Register<ChamferedBorder, double>(nameof(FocusRingThickness), 0);

    static ChamferedBorder()
    {
        // Brush and thickness changes only need a repaint, because Render rebuilds the stroke
        // outlines on each pass.
        AffectsRender<ChamferedBorder>(
            BackgroundProperty,
            BorderBrushProperty,
            BorderThicknessProperty,
            FocusRingBrushProperty,
            FocusRingThicknessProperty);
        // Cut changes the stored shape and the clip, which are rebuilt only in ArrangeOverride, so
        // a change must trigger a new arrange.
        AffectsArrange<ChamferedBorder>(CutProperty);
    }

    public double Cut
    {
        get => GetValue(CutProperty);
        set => SetValue(CutProperty, value);
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public IBrush? BorderBrush
    {
        get => GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }

    public double BorderThickness
    {
        get => GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }

    public IBrush? FocusRingBrush
    {
        get => GetValue(FocusRingBrushProperty);
        set => SetValue(FocusRingBrushProperty, value);
    }

    public double FocusRingThickness
    {
        get => GetValue(FocusRingThicknessProperty);
        set => SetValue(FocusRingThicknessProperty, value);
    }

    /// <summary>
    /// Outline from the last arrange, used both as Clip and as the background fill; null until the
    /// first arrange.
    /// </summary>
    private StreamGeometry? _forme;

    protected override Size ArrangeOverride(Size finalSize)
    {
        Size taille = base.ArrangeOverride(finalSize);
        _forme = Construire(taille.Width, taille.Height, Cut);
        Clip = _forme;
        return taille;
    }

    public override void Render(DrawingContext context)
    {
        StreamGeometry? forme = _forme;
        // Before any arrange there is no outline, so nothing is drawn.
        if (forme is null)
        {
            return;
        }

        if (Background is not null)
        {
            context.DrawGeometry(Background, null, forme);
        }

        if (BorderBrush is not null && BorderThickness > 0)
        {
            // The outline is inset by half the pen width so the stroke, which is centred on the
            // path, stays inside the bounds and the clip instead of losing its outer half.
            StreamGeometry contour = Construire(
                Bounds.Width, Bounds.Height, Cut, BorderThickness / 2);
            context.DrawGeometry(null, new Pen(BorderBrush, BorderThickness), contour);
        }

        if (FocusRingBrush is not null && FocusRingThickness > 0)
        {
            StreamGeometry anneau = Construire(
                Bounds.Width, Bounds.Height, Cut, FocusRingThickness / 2);
            context.DrawGeometry(null, new Pen(FocusRingBrush, FocusRingThickness), anneau);
        }
    }

    internal static StreamGeometry Construire(
        double largeur, double hauteur, double coupe, double degonflement = 0)
    {
        // The inset comes off both sides and sizes floor at 0. The cut is capped at half the
        // smaller side so the two diagonals never cross, and a negative cut becomes 0. Width 100,
        // height 40 and cut 30 give a cut of 20 and the points (0,20), (20,0), (100,0), (100,20),
        // (80,40), (0,40).
        double largeurUtile = Math.Max(0, largeur - 2 * degonflement);
        double hauteurUtile = Math.Max(0, hauteur - 2 * degonflement);
        double coupeUtile = Math.Max(0, Math.Min(coupe, Math.Min(largeurUtile, hauteurUtile) / 2));
        double origine = degonflement;

        var forme = new StreamGeometry();
        using (StreamGeometryContext context = forme.Open())
        {
            // The figure starts on the left edge below the top-left cut and runs clockwise;
            // closing it adds the left edge back to the start.
            context.BeginFigure(new Point(origine, origine + coupeUtile), isFilled: true);
            context.LineTo(new Point(origine + coupeUtile, origine));
            context.LineTo(new Point(origine + largeurUtile, origine));
            context.LineTo(new Point(origine + largeurUtile, origine + hauteurUtile - coupeUtile));
            context.LineTo(new Point(origine + largeurUtile - coupeUtile, origine + hauteurUtile));
            context.LineTo(new Point(origine, origine + hauteurUtile));
            context.EndFigure(true);
        }

        return forme;
    }
}
