namespace RennoNo.Controls.Rendara;

/// <summary>
/// De quoi composer une image de l’emblème.
///
/// L’aspect, le survol, le souffle et le focus ; Avant et Passage pour la
/// coulée d’un aspect à l’autre ; Eclat ; Onde, dans 0‥1 quand le front
/// parcourt le trait, -1 sinon.
/// </summary>
public readonly record struct ImageDeLEmblemeDuRendara(
    AspectDuLogo Logo,
    float Survol,
    float Souffle,
    bool Focus,
    AspectDuLogo? Avant = null,
    float Passage = 1f,
    float Eclat = 0f,
    float Onde = -1f);
