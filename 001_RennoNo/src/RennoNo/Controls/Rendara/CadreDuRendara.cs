using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RennoNo.Controls.Rendara;

/// <summary>Le cadre du rendara : un filet d'or sombre au bord de la fenêtre.</summary>
public sealed class CadreDuRendara : Control
{
    private static readonly Pen Filet = new(new SolidColorBrush(Color.FromArgb(140, 0x8A, 0x5A, 0x1C)), 1);

    static CadreDuRendara()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<CadreDuRendara>(false);
        AffectsRender<CadreDuRendara>(BoundsProperty);
    }

    public override void Render(DrawingContext context)
    {
        if (Bounds.Width > 1 && Bounds.Height > 1)
            context.DrawRectangle(null, Filet, new Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1));
    }
}
