/*
 * Bundles seventeen float effect parameters into one immutable value, with Finale as a single
 * shared snapshot created once.
 */
namespace App.Effects;

/// <summary>
/// Illumination defaults to zero, so callers may pass only the first sixteen values; Finale sets
/// Impulsion to -1.
/// </summary>
public readonly record struct TitleEffects(
    float Apparition,
    float Halo,
    float RefletTitre,
    float ForceRefletTitre,
    float RefletSousTitre,
    float ForceRefletSousTitre,
    float Energie,
    float PhaseEnergie,
    float TempsBruit,
    float Plein,
    float OuvertureSousTitre,
    float Filets,
    float Losanges,
    float Impulsion,
    float Bande,
    float ForceBande,
    float Illumination = 0f
)
{
    /// <summary>Instantané "terminé" : titre net, rien en mouvement.</summary>
    public static TitleEffects Finale { get; } = new(
        1f, 0.58f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 0f, -1f, 0f, 0f, 0f);
}
