/*
 * Lays out every child over the whole panel: each TitreVivant is measured and arranged in the
 * rectangle its own Cadre returns, and every other child gets the full size. Cadre is asked twice,
 * with the available size during measure and with the final size during arrange.
 */
using Avalonia;
using Avalonia.Controls;

namespace RennoNo.Controls;

/// <summary>
/// Place chaque <see cref="TitreVivant"/> dans le cadre qu'il donne lui-même ; les autres enfants
/// prennent toute la place.
/// </summary>
public sealed class BandeDuTitre : Panel
{
    static BandeDuTitre()
    {
        // The panel and its children are left out of hit testing by default, so pointer input
        // reaches whatever lies beneath.
        IsHitTestVisibleProperty.OverrideDefaultValue<BandeDuTitre>(false);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var enfant in Children)
        {
            var cadre = enfant is TitreVivant titre
                ? titre.Cadre(availableSize)
                : new Rect(availableSize);
            enfant.Measure(cadre.Size);
        }

        // An unbounded dimension reports 0 instead of infinity; a bounded one is claimed in full.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var enfant in Children)
        {
            var cadre = enfant is TitreVivant titre
                ? titre.Cadre(finalSize)
                : new Rect(finalSize);
            enfant.Arrange(cadre);
        }

        return finalSize;
    }
}
