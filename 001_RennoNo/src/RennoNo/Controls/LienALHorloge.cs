using System;
using App.Effects;
using Avalonia;
using RennoNo.Effets;

namespace RennoNo.Controls;

/// <summary>
/// Le lien d'un effet vivant à l'horloge des effets (<see cref="RenderContext.Horloge"/>) : il la
/// rejoint quand son contrôle entre dans l'arbre visuel et la quitte quand il en sort.
/// </summary>
public sealed class LienALHorloge
{
    /// <param name="aLArrivee">Ce que l'effet règle sur l'horloge avant de la rejoindre.</param>
    public LienALHorloge(Visual controle, IEffetVivant effet, Action<EffectScheduler>? aLArrivee = null)
    {
        controle.AttachedToVisualTree += (_, _) =>
        {
            Horloge = RenderContext.Horloge;
            aLArrivee?.Invoke(Horloge);
            Horloge.AddEffect(effet);
        };
        controle.DetachedFromVisualTree += (_, _) =>
        {
            Horloge?.RemoveEffect(effet);
            Horloge = null;
        };
    }

    /// <summary>L'horloge rejointe ; <c>null</c> hors de l'arbre visuel.</summary>
    public EffectScheduler? Horloge { get; private set; }
}
