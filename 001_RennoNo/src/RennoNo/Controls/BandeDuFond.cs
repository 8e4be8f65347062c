using Avalonia;
using Avalonia.Controls;
using Localization;

namespace RennoNo.Controls;

/// <summary>
/// Place tous ses enfants sur le rectangle de l'image, rogné à ses bornes.
/// </summary>
public sealed class BandeDuFond : Panel
{
    static BandeDuFond()
    {
        ClipToBoundsProperty.OverrideDefaultValue<BandeDuFond>(true);
        IsHitTestVisibleProperty.OverrideDefaultValue<BandeDuFond>(false);
    }

    /// <summary>
    /// Le rectangle où se place l'image de <paramref name="taille"/>, ou le cadre entier s'il est vide.
    /// </summary>
    public static Rect RectangleDeLImage(Size taille)
    {
        var image = Viewport.Fit(taille.Width, taille.Height);
        return image.Vide
            ? new Rect(taille)
            : new Rect(image.X, image.Y, image.Largeur, image.Hauteur);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var borne = new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);

        var cadre = RectangleDeLImage(borne).Size;
        foreach (var enfant in Children)
        {
            enfant.Measure(cadre);
        }

        return borne;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var image = RectangleDeLImage(finalSize);
        foreach (var enfant in Children)
        {
            enfant.Arrange(image);
        }

        return finalSize;
    }
}
