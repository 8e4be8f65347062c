/*
 * Builds an eclipse layout from a width and height, placing eye and sign on the ring centre and
 * radius from BlackHoleLayout, or on the half extents with zero radius when a dimension is
 * invalid.
 */
namespace App.Effects;

public readonly record struct EclipseLayout(float Largeur, float Hauteur, float EyeX, float EyeY, float SigneX, float SigneY, float RayonDuSigne)
{
    public static EclipseLayout FromDimensions(double width, double height, double scale)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d)
        {
            // Invalid sizes skip BlackHoleLayout; for example, width NaN and height 100 give a
            // centre of (0, 50).
            return new EclipseLayout((float)width, (float)height, HalfExtent(width), HalfExtent(height), HalfExtent(width), HalfExtent(height), 0f);
        }
        BlackHoleLayout layout = BlackHoleLayout.CreateLayout(width, height);
        float ringX = (float)layout.CentreDeLAnneau.X;
        float ringY = (float)layout.CentreDeLAnneau.Y;
        return new EclipseLayout((float)width, (float)height, ringX, ringY, ringX, ringY, (float)layout.RayonDeLAnneau);
    }

    internal static float HalfExtent(double value)
    {
        // The negated comparison also rejects NaN, which fails every ordering test.
        if (!(value > 0d) || !double.IsFinite(value))
        {
            return 0f;
        }
        return (float)(value / 2.0);
    }
}
