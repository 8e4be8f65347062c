using System;
using Avalonia;
using Localization;
using RennoNo.Effets;
using RennoNo.Effets.Rendara;

namespace App.Effects;

/// <summary>
/// La géométrie du rendara autour du trou noir du paysage : le centre et le rayon de l'anneau, la
/// place de l'emblème, de son invite et de son pourcentage, pour une taille de fenêtre et un écran.
/// Le trou noir est le point du paysage que donne <see cref="TileLayout.ComputeOffset"/> ; hors du
/// tableau de bord, le paysage s'approche de lui (<see cref="ViewMatrix"/>) et l'anneau grandit d'autant.
/// </summary>
public sealed class BlackHoleLayout
{
    /// <summary>Le rayon de l'anneau, en part de la hauteur du paysage posé.</summary>
    public const double RingRatio = 0.13;

    /// <summary>La hauteur de l'invite sous l'anneau.</summary>
    public const double PromptHeight = 24;

    /// <summary>L'écart entre l'anneau et son invite.</summary>
    public const double PromptGap = 10;

    private BlackHoleLayout(Size taille, EcranDuRendara ecran, Point centre, double rayon)
    {
        Taille = taille;
        Ecran = ecran;
        CentreDeLAnneau = centre;
        RayonDeLAnneau = rayon;
        Anneau = new Rect(centre.X - rayon, centre.Y - rayon, 2 * rayon, 2 * rayon);
        Invite = new Rect(centre.X - 1.6 * rayon, centre.Y + rayon + PromptGap, 3.2 * rayon, PromptHeight);
        Pourcentage = new Rect(centre.X - rayon, centre.Y - PromptHeight, 2 * rayon, 2 * PromptHeight);
    }

    public Size Taille { get; }

    public EcranDuRendara Ecran { get; }

    public Point CentreDeLAnneau { get; }

    public double RayonDeLAnneau { get; }

    /// <summary>La place de l'emblème et de son anneau.</summary>
    public Rect Anneau { get; }

    /// <summary>La place de la phrase d'aide, sous l'anneau.</summary>
    public Rect Invite { get; }

    /// <summary>La place du pourcentage, au cœur de l'anneau.</summary>
    public Rect Pourcentage { get; }

    /// <summary>De combien le paysage s'approche du trou noir sur cet écran.</summary>
    public static double ZoomOf(EcranDuRendara ecran) => ecran switch
    {
        EcranDuRendara.TableauDeBord => 1,
        EcranDuRendara.EnJeu => 1.6,
        _ => 1.35,
    };

    public static BlackHoleLayout CreateLayout(double largeur, double hauteur, EcranDuRendara ecran = EcranDuRendara.TableauDeBord)
    {
        Size taille = new(Math.Max(0, Fini(largeur)), Math.Max(0, Fini(hauteur)));
        (double x, double y) = TileLayout.ComputeOffset(taille.Width, taille.Height);
        Viewport paysage = Viewport.Fit(taille.Width, taille.Height);
        double rayon = paysage.Vide ? 0 : RingRatio * paysage.Hauteur * ZoomOf(ecran);
        return new BlackHoleLayout(taille, ecran, new Point(x, y), rayon);
    }

    /// <summary>La transformation du paysage fixe : une approche centrée sur le trou noir.</summary>
    public static Matrix ViewMatrix(Size taille, EcranDuRendara ecran)
    {
        double zoom = ZoomOf(ecran);
        if (zoom == 1)
            return Matrix.Identity;
        (double x, double y) = TileLayout.ComputeOffset(taille.Width, taille.Height);
        return Matrix.CreateTranslation(-x, -y) * Matrix.CreateScale(zoom, zoom) * Matrix.CreateTranslation(x, y);
    }

    /// <summary>
    /// L'opacité de la colonne du rendara : pleine pendant l'ouverture et la fermeture, que l'éclipse
    /// couvre déjà ; elle suit le décor dans les autres effets.
    /// </summary>
    public static double ComputeFadeAlpha(EffetDeLaFenetre effet, double decor)
        => effet is EffetDeLaFenetre.Ouverture or EffetDeLaFenetre.Fermeture
            ? 1
            : Math.Clamp(double.IsNaN(decor) ? 1 : decor, 0, 1);

    /// <summary>Où se pose la page vivante : dans l'anneau, ou sur toute la fenêtre pendant le plongeon.</summary>
    public static Rect GetBlackHoleRect(Size taille, EcranDuRendara ecran, bool pageSurLaFenetre)
        => pageSurLaFenetre ? new Rect(taille) : CreateLayout(taille.Width, taille.Height, ecran).Anneau;

    /// <summary>
    /// Les couches du plongeon du rendara à cet instant : le ciel s'efface avec le décor, et la page
    /// prend toute la fenêtre une fois le décor parti, jusqu'à ce qu'elle ressorte.
    /// </summary>
    public static WindowState ComputeEclipseFade(double ecoule, SceneTiming temps)
    {
        ArgumentNullException.ThrowIfNull(temps);
        double ciel = 1 - FrameRules.SmoothStep(temps.DebutDuDecor, temps.FinDuDecor, ecoule);
        bool page = ecoule >= temps.FinDuDecor && ecoule < temps.FinDuNoir + temps.DureeDeLaSortie;
        return new WindowState(ciel, page);
    }

    private static double Fini(double valeur) => double.IsFinite(valeur) ? valeur : 0;
}
