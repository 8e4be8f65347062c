using Avalonia.Controls;

namespace RennoNo.Controls;

/// <summary>
/// Le cadre d'un panneau du tableau de bord. Il se dessine comme un <see cref="ContentControl"/> ;
/// ses classes portent son allure, et les styles de l'application visent les textes qu'il contient.
/// </summary>
public class HudFrame : ContentControl
{
    protected override Type StyleKeyOverride => typeof(ContentControl);
}
