using System;
using Avalonia.Controls;

namespace RennoNo.Views.Rendara;

/// <summary>
/// La barre du haut du Rendara : la marque à gauche et, à droite,
/// <see cref="PlaceDesCommandes"/>, le logement où les commandes sont accueillies.
/// </summary>
public partial class BarreDuHaut : UserControl
{
    /// <summary>
    /// Prend les commandes du métal et les pose dans le logement.
    /// Renvoie le contenu posé, ou null s'il n'y avait rien.
    /// </summary>
    public static Control? PrendreLesCommandes(Decorator barreDuMetal, Decorator placeDesCommandes)
    {
        ArgumentNullException.ThrowIfNull(barreDuMetal);
        ArgumentNullException.ThrowIfNull(placeDesCommandes);

        if (barreDuMetal.Child is not { } commandes)
            return null;

        barreDuMetal.Child = null;
        barreDuMetal.IsVisible = false;
        placeDesCommandes.Child = commandes;
        return commandes;
    }

    public BarreDuHaut()
    {
        InitializeComponent();

        Marque.MaxWidth = 500;
    }
}
