using App.Effects;
using Avalonia;
using Avalonia.Media;
using RennoNo.Effets.Rendara;
using SkiaSharp;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// La table du rendara : l'horizon d'or qui passe sous l'anneau. Sa lueur, peinte hors du fil par
/// <see cref="LueurDeLaTable"/>, se place et se peint d'après les deux méthodes statiques.
/// </summary>
public sealed class TableDuRendara : CoucheDuRendara
{
    /// <summary>La lueur s'étend de ce multiple du rayon de l'anneau autour de son centre.</summary>
    public const double EtendueDeLaLueur = 2.4;

    /// <summary>Où se pose la lueur de la table pour cette géométrie.</summary>
    public static Rect PlaceDeLaLueur(BlackHoleLayout rendara)
    {
        double r = rendara.RayonDeLAnneau * EtendueDeLaLueur;
        if (r <= 0)
            return default;
        Point c = rendara.CentreDeLAnneau;
        return new Rect(c.X - r, c.Y - r / 2, 2 * r, r);
    }

    /// <summary>Peint la lueur de la table, dans les coordonnées de la fenêtre.</summary>
    public static void PeindreLaLueur(SKCanvas canvas, BlackHoleLayout rendara)
    {
        Rect place = PlaceDeLaLueur(rendara);
        if (place.Width <= 0 || place.Height <= 0)
            return;
        SKPoint centre = new((float)rendara.CentreDeLAnneau.X, (float)rendara.CentreDeLAnneau.Y);
        SKColor or = AnneauDuRendara.Or;
        using SKShader lueur = SKShader.CreateRadialGradient(centre, (float)(place.Width / 2),
            new[] { or.WithAlpha(120), or.WithAlpha(40), SKColors.Transparent }, new[] { 0f, 0.35f, 1f }, SKShaderTileMode.Clamp,
            SKMatrix.CreateScale(1, 0.5f, centre.X, centre.Y));
        using SKPaint peinture = new() { Shader = lueur, IsAntialias = true, BlendMode = SKBlendMode.Plus };
        canvas.DrawRect(new SKRect((float)place.Left, (float)place.Top, (float)place.Right, (float)place.Bottom), peinture);
    }

    protected override void Peindre(DrawingContext context, BlackHoleLayout rendara)
    {
        double y = rendara.CentreDeLAnneau.Y;
        LinearGradientBrush horizon = new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 0xE2, 0xAC, 0x48), 0),
                new GradientStop(Color.FromArgb(160, 0xE2, 0xAC, 0x48), 0.5),
                new GradientStop(Color.FromArgb(0, 0xE2, 0xAC, 0x48), 1),
            },
        };
        context.FillRectangle(horizon, new Rect(0, y - 0.5, Bounds.Width, 1));
    }
}
