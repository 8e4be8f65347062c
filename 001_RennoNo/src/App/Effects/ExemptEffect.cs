using RennoNo.Effets;

namespace App.Effects;

/// <summary>
/// Un effet vivant que le gel de l'horloge n'arrête pas : il continue de battre quand la fenêtre est
/// réduite, cachée ou inactive (une transition qui doit aller à son terme).
/// </summary>
public interface ExemptEffect : IEffetVivant
{
}
