using RennoNo.Effets.Rendara;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Une apparence dessinée de l’emblème : l’aspect du logo et l’état de
/// l’anneau, comparés par valeur.
/// </summary>
public readonly record struct ApparenceDeLEmbleme(
    AspectDuLogo Logo,
    EtatDeLAnneau Anneau);
