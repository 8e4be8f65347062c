/*
 * Holds one measured text width, also exposed as Largeur.
 */
namespace App.Effects;

public readonly record struct TextMetrics(float LargeurDuTexte)
{
    public float Largeur => LargeurDuTexte;
}
