namespace App.Effects;

/// <summary>
/// Les niveaux visuels d'une image de transition de la fenêtre, que <see cref="FrameRules"/> calcule
/// et que <see cref="EclipseRenderer"/> peint. <see cref="ImageNette"/> est l'image nette, sans effet.
/// </summary>
public record struct EasingCurve
{
    /// <summary>L'image nette : aucun voile, la scène à sa place, les cartes et le décor pleins.</summary>
    public static readonly EasingCurve ImageNette = new();

    public EasingCurve()
    {
    }

    public double Noir { get; set; }
    public double Scene { get; set; } = 1;
    public double EchelleX { get; set; } = 1;
    public double EchelleY { get; set; } = 1;
    public double Zoom { get; set; } = 1;
    public double Clarte { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Fantome { get; set; }
    public double Trame { get; set; }
    public double Trait { get; set; }
    public double LargeurDuTrait { get; set; } = 1;
    public double Point { get; set; }
    public double TailleDuPoint { get; set; } = 1;
    public double Embrasement { get; set; }
    public double Anneau { get; set; }
    public double TailleDeLAnneau { get; set; } = 1;
    public double Eclat { get; set; }
    public double Voile { get; set; }
    public double Message { get; set; }
    public double Cartes { get; set; } = 1;
    public double Decor { get; set; } = 1;
    public double Opacite { get; set; } = 1;

    /// <summary>Le voile couvre tout : seul le noir se peint.</summary>
    public readonly bool ToutCouvert => Voile >= 1;

    /// <summary>Un fond noir se pose sous la scène.</summary>
    public readonly bool NoirDessine => Noir > 0;

    /// <summary>La scène se redessine transformée sur le noir.</summary>
    public readonly bool SceneTransformee => Noir > 0 && Scene > 0;

    /// <summary>Vrai quand cette image ne peint rien par-dessus la fenêtre.</summary>
    public readonly bool Nette => !NoirDessine && Trame <= 0 && Embrasement <= 0 && Anneau <= 0 && Eclat <= 0
        && Voile <= 0 && Trait <= 0 && Point <= 0;
}
