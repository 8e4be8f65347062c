namespace Launcher.Core;

/// <summary>Le bilan d'un clic « Mettre à jour », avant que la fenêtre le joue.</summary>
/// <param name="EchecPrecedent">
/// L'échec d'une mise à jour précédente, s'il s'en souvient encore : annoncé par ce clic même.
/// </param>
/// <param name="MiseAJour">
/// Le résultat de la mise à jour appliquée ; nul si elle n'a pas eu lieu ou a échoué.
/// </param>
/// <param name="ErreurDeMiseAJour">
/// L'échec de cette tentative-ci, à annoncer à la prochaine.
/// </param>
public sealed record UpdateResult(
    string? EchecPrecedent,
    global::Launcher.UpdateResult? MiseAJour,
    System.Exception? ErreurDeMiseAJour);
