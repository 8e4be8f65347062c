/*
 * Immutable glow radius and reflection phase; Repos means no glow and no reflection.
 */
namespace App.Effects;

public readonly record struct GlowState(double Lueur, double Reflet)
{
    public static GlowState Repos => new(0, -1);
}
