using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RennoNo.Controls;
using RennoNo.ViewModels;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Le contenu de la <b>fiche du support</b> (l'onglet « Fiche » de la Page du Rendara) et le <b>formulaire</b> où l'on
/// corrige ce qui doit l'être : l'adresse du support, la réponse pour la joindre, son pseudo, son identifiant, le sujet
/// et le message.
///
/// Les cartes et le pied du message occupent <b>deux colonnes</b> dès que la place le permet. <b>En dessous de
/// <see cref="LargeurDesDeuxColonnes"/></b>, les colonnes s'empilent : un panneau qui se redimensionne, un écran étroit
/// adoptent la pile au lieu de déborder.
///
/// Quand le modèle demande un champ, la vue le ramène à l'écran et y place le curseur.
/// </summary>
public partial class FicheDuSupportView : UserControl
{
    /// <summary>
    /// La largeur en dessous de laquelle les deux colonnes s'empilent.
    /// </summary>
    public const double LargeurDesDeuxColonnes = 640d;

    private FicheDuSupportViewModel? _modele;

    public FicheDuSupportView()
    {
        InitializeComponent();

        ColonnesDuSupport.SizeChanged += (_, e) => ColonnesDuSupport.Classes.Set(nameof(LargeurDesDeuxColonnes),
            e.NewSize.Width < LargeurDesDeuxColonnes);
    }

    /// <summary>On suit les demandes de focalisation du modèle de la fiche courant.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        if (_modele != null) _modele.ChampAFocaliser -= AuChampAFocaliser;
        _modele = DataContext as FicheDuSupportViewModel;
        if (_modele != null) _modele.ChampAFocaliser += AuChampAFocaliser;

        base.OnDataContextChanged(e);
    }

    /// <summary>Différée jusqu'après la disposition : avant, la fiche n'est pas encore mesurée.</summary>
    private void AuChampAFocaliser(object? sender, ChampDeLaFiche champ)
        => Dispatcher.UIThread.Post(() => Focaliser(champ), DispatcherPriority.Loaded);

    private void Focaliser(ChampDeLaFiche champ)
    {
        var (saisie, ou) = champ switch
        {
            ChampDeLaFiche.Adresse => ((Control?)SaisieDe(ChampDeLAdresse), (Control)ChampDeLAdresse),
            ChampDeLaFiche.Reponse => (SaisieDe(ChampDeLaReponse), ChampDeLaReponse),
            ChampDeLaFiche.Pseudo => (SaisieDe(ChampDuPseudo), ChampDuPseudo),
            ChampDeLaFiche.Identifiant => (SaisieDe(ChampDeLIdentifiant), ChampDeLIdentifiant),
            ChampDeLaFiche.Sujet => (SujetsDeLaFiche.GetVisualDescendants().OfType<RadioButton>().FirstOrDefault(), ZoneDuSujet),
            _ => (ChampDuMessage, PiedDuMessage)
        };

        // Champ absent ou caché : rien à ramener à l'écran.
        if (saisie is not { IsEffectivelyVisible: true }) return;
        saisie.Focus(NavigationMethod.Tab);
        saisie.BringIntoView();
        ou.BringIntoView();
    }

    /// <summary>La saisie d'un <see cref="UnderlineTextBox"/> : sa <c>TextBox</c> interne.</summary>
    private static TextBox? SaisieDe(Control champ) => champ.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
}
