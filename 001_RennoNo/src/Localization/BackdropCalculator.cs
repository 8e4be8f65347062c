namespace Localization;

/// <summary>
/// Décision prise sur le bilan.
/// </summary>
public static class BackdropCalculator
{
    /// <summary>
    /// Tire du bilan l'état du fond : rien en cas d'échec ; sinon le fond est vivant quand la page
    /// est chargée, sans effet en cours ni jeu, la fenêtre à l'écran et la transparence obtenue.
    /// </summary>
    public static BackdropState ComputeBackdrop(PageRenderState bilan)
    {
        if (bilan.Echec)
        {
            return default(BackdropState);
        }

        var privilegiee = bilan.PageChargee && !bilan.EffetEnCours && !bilan.EnJeu && bilan.FenetreALEcran && bilan.TransparenceObtenue;
        return new BackdropState(privilegiee, bilan.PageChargee, bilan.FenetreALEcran && !bilan.EnJeu);
    }
}
