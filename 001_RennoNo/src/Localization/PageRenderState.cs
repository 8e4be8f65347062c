namespace Localization;

/// <summary>
/// Ce que la page d'essai montre une fois rendue, mis bout à bout ; le launcher en tire l'état du fond.
/// </summary>
/// <param name="PageChargee">Vrai quand la page est chargée.</param>
/// <param name="Echec">Vrai quand le chargement a échoué.</param>
/// <param name="EffetEnCours">Vrai quand un effet est encore en cours.</param>
/// <param name="EnJeu">Vrai quand le fond ne doit pas être montré pendant le jeu.</param>
/// <param name="FenetreALEcran">Vrai quand la fenêtre du fond est à l'écran.</param>
/// <param name="TransparenceObtenue">Vrai quand la transparence a été obtenue.</param>
public readonly record struct PageRenderState(
    bool PageChargee,
    bool Echec,
    bool EffetEnCours,
    bool EnJeu,
    bool FenetreALEcran,
    bool TransparenceObtenue);
