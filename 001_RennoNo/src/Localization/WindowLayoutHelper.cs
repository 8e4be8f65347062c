using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace Localization;

/// <summary>
/// Garde une fenêtre dans la zone de travail de son écran : après un changement de taille ou
/// d'échelle, une fenêtre normale qui déborde est ramenée à la taille de l'écran et replacée dedans.
/// Une fenêtre rendue par <see cref="Release"/> n'est plus touchée, même par un appel déjà en file.
/// </summary>
public static class WindowLayoutHelper
{
    private static readonly ConditionalWeakTable<Window, object> rendues = new();

    public static void Apply(Window fenetre)
    {
        ArgumentNullException.ThrowIfNull(fenetre);
        if (rendues.TryGetValue(fenetre, out _) || fenetre.WindowState != WindowState.Normal
            || fenetre.Screens.ScreenFromWindow(fenetre) is not { } ecran)
        {
            return;
        }

        double echelle = ecran.Scaling;
        PixelRect zone = ecran.WorkingArea;
        double largeurMax = zone.Width / echelle, hauteurMax = zone.Height / echelle;
        if (fenetre.Width > largeurMax)
        {
            fenetre.Width = Math.Max(fenetre.MinWidth, largeurMax);
        }
        if (fenetre.Height > hauteurMax)
        {
            fenetre.Height = Math.Max(fenetre.MinHeight, hauteurMax);
        }

        PixelSize taille = PixelSize.FromSize(fenetre.ClientSize, echelle);
        int x = Math.Clamp(fenetre.Position.X, zone.X, Math.Max(zone.X, zone.Right - taille.Width));
        int y = Math.Clamp(fenetre.Position.Y, zone.Y, Math.Max(zone.Y, zone.Bottom - taille.Height));
        if (x != fenetre.Position.X || y != fenetre.Position.Y)
        {
            fenetre.Position = new PixelPoint(x, y);
        }
    }

    public static void Release(Window fenetre)
    {
        ArgumentNullException.ThrowIfNull(fenetre);
        rendues.AddOrUpdate(fenetre, fenetre);
    }
}
