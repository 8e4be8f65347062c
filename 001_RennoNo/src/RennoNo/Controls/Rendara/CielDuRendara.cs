using App.Effects;
using Avalonia;
using Avalonia.Media;
using RennoNo.Effets.Rendara;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Le ciel du rendara, sur le paysage : une nuit qui s'assombrit vers les bords et s'ouvre autour
/// du trou noir de l'écran courant (<see cref="BlackHoleLayout"/>).
/// </summary>
public sealed class CielDuRendara : CoucheDuRendara
{
    protected override void Peindre(DrawingContext context, BlackHoleLayout place)
    {
        double etendue = System.Math.Max(Bounds.Width, Bounds.Height);
        RadialGradientBrush nuit = new()
        {
            Center = new RelativePoint(place.CentreDeLAnneau, RelativeUnit.Absolute),
            GradientOrigin = new RelativePoint(place.CentreDeLAnneau, RelativeUnit.Absolute),
            RadiusX = new RelativeScalar(etendue, RelativeUnit.Absolute),
            RadiusY = new RelativeScalar(etendue, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 6, 5, 4), 0),
                new GradientStop(Color.FromArgb(90, 6, 5, 4), 0.45),
                new GradientStop(Color.FromArgb(200, 6, 5, 4), 1),
            },
        };
        context.FillRectangle(nuit, new Rect(Bounds.Size));
    }
}
