/*
 * Immutable spotlight strength, anchor position and reflection phase; Repos is idle.
 */
namespace App.Effects;

public readonly record struct SpotlightState(double Projecteur, double X, double Y, double Reflet)
{
    public static SpotlightState Repos => new(0, 0, 0, -1);
}
