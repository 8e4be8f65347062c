namespace Launcher.Core;

/// <summary>
/// Courbes de transition sur l'intervalle 0 a 1.
/// </summary>
public static class Easing
{
    /// <summary>
    /// Courbe cosinus montant de 0 a 1.
    /// </summary>
    public static double EaseInOut(double t)
    {
        return 0.5 - 0.5 * Math.Cos(Math.PI * Borner(t));
    }

    /// <summary>
    /// Quart de cosinus descendant de 1 a 0.
    /// </summary>
    public static double EaseIn(double t)
    {
        return Math.Cos(Borner(t) * Math.PI / 2d);
    }

    /// <summary>
    /// Quart de sinus montant de 0 a 1.
    /// </summary>
    public static double EaseOut(double t)
    {
        return Math.Sin(Borner(t) * Math.PI / 2d);
    }

    private static double Borner(double t)
    {
        if (!double.IsNaN(t))
            return Math.Clamp(t, 0d, 1d);
        return 0d;
    }
}
