namespace Localization;

/// <summary>
/// Ce que le bilan demande au launcher de faire du fond.
/// </summary>
/// <param name="Vivant">Vrai quand le fond est monté.</param>
/// <param name="TransparenceDemandee">Vrai quand la transparence est demandée.</param>
/// <param name="FenetreDuFondMontree">Vrai quand la fenêtre du fond est montrée.</param>
public readonly record struct BackdropState(
    bool Vivant,
    bool TransparenceDemandee,
    bool FenetreDuFondMontree);
