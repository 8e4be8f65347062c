/*
 * Holds the support sheet's named controls and fills each one after the tree is built, by finding
 * it in the view's name scope under its own field name.
 */
using Avalonia.Controls;
using RennoNo.Controls;

namespace RennoNo.Views.Rendara;

/// <summary>
/// La construction de la fiche (<see cref="PopulateSupportSheet"/>) et les éléments nommés que la vue
/// reprend de sa portée de noms.
/// </summary>
public partial class FicheDuSupportView
{
    internal Grid ColonnesDuSupport = null!;
    internal UnderlineTextBox ChampDeLAdresse = null!;
    internal UnderlineTextBox ChampDeLaReponse = null!;
    internal UnderlineTextBox ChampDuPseudo = null!;
    internal UnderlineTextBox ChampDeLIdentifiant = null!;
    internal StackPanel ZoneDuSujet = null!;
    internal ItemsControl SujetsDeLaFiche = null!;
    internal TextBox ChampDuMessage = null!;
    internal Grid PiedDuMessage = null!;

    /// <summary>
    /// With loadXaml false only the lookups run; a missing scope leaves every field null.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            PopulateSupportSheet(null!, this);

        INameScope? portee = this.FindNameScope();
        ColonnesDuSupport = portee?.Find<Grid>(nameof(ColonnesDuSupport))!;
        ChampDeLAdresse = portee?.Find<UnderlineTextBox>(nameof(ChampDeLAdresse))!;
        ChampDeLaReponse = portee?.Find<UnderlineTextBox>(nameof(ChampDeLaReponse))!;
        ChampDuPseudo = portee?.Find<UnderlineTextBox>(nameof(ChampDuPseudo))!;
        ChampDeLIdentifiant = portee?.Find<UnderlineTextBox>(nameof(ChampDeLIdentifiant))!;
        ZoneDuSujet = portee?.Find<StackPanel>(nameof(ZoneDuSujet))!;
        SujetsDeLaFiche = portee?.Find<ItemsControl>(nameof(SujetsDeLaFiche))!;
        ChampDuMessage = portee?.Find<TextBox>(nameof(ChampDuMessage))!;
        PiedDuMessage = portee?.Find<Grid>(nameof(PiedDuMessage))!;
    }
}
