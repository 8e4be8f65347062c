/*
 * Answer from PlacedSize.Resolve: the size to show and whether it is held back.
 */
namespace Localization
{
    public readonly record struct StretchInfo(Dimensions Taille, bool Etiree);
}
