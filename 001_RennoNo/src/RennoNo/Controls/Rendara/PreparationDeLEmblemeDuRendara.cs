using SkiaSharp;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Le travail préparé de l’emblème pour une taille donnée : le logo, les
/// lueurs et leurs marges.
/// </summary>
public sealed class PreparationDeLEmblemeDuRendara
{
    internal PreparationDeLEmblemeDuRendara(int cote, SKImage logo, int demi,
        SKImage[] lueurs, int[] marges)
    {
        Cote = cote;
        Logo = logo;
        Demi = demi;
        Lueurs = lueurs;
        Marges = marges;
    }

    /// <summary>
    /// Le côté du hors-bord, en pixels.
    /// </summary>
    public int Cote { get; }

    /// <summary>
    /// Le logo préparé.
    /// </summary>
    public SKImage Logo { get; }

    internal int Demi { get; }
    internal SKImage[] Lueurs { get; }
    internal int[] Marges { get; }
}
