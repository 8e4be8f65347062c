/*
 * Immutable value holding Ciel and PageSurLaFenetre, compared field by field.
 */
namespace App.Effects
{
    public readonly record struct WindowState(double Ciel, bool PageSurLaFenetre);
}
