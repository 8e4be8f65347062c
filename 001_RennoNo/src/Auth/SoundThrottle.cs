/*
 * Decides whether an interface sound may play, using a time in seconds supplied by the caller.
 * SetStartTime must be called first. Until then, and for one second afterwards, every sound is
 * refused. Clicks have their own 60 ms floor. Other sounds share a 90 ms spacing, and replaying
 * the same source is blocked for 400 ms.
 */
namespace Auth;

/// <summary>
/// Garde-fou des signaux sonores de l'interface : délai après le premier affichage interactif,
/// plancher anti-rafale du clic, étagement du survol et anti-doublon sur une même source.
/// </summary>
public sealed class SoundThrottle
{
    /// <summary>Délai minimal après le tout premier affichage interactif avant de jouer un signal.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(1);

    /// <summary>Écart minimal entre deux signaux de survol.</summary>
    public static readonly TimeSpan SourceCooldown = TimeSpan.FromMilliseconds(90);

    /// <summary>Écart minimal avant de rejouer un signal pour la même source.</summary>
    public static readonly TimeSpan RepeatCooldown = TimeSpan.FromMilliseconds(400);

    /// <summary>Plancher anti-rafale du clic ⸺ les vrais doubles-clics passent large.</summary>
    public static readonly TimeSpan ClickCooldown = TimeSpan.FromMilliseconds(60);

    /// <summary>
    /// NaN means the start time is not yet recorded. The negative infinities make the first click
    /// and the first signal differences infinite, so those first sounds always clear the cooldowns.
    /// </summary>
    private double debutInteractif = double.NaN;
    private double dernierSignal = double.NegativeInfinity;
    private double dernierClic = double.NegativeInfinity;
    private WeakReference<object>? derniereSource;

    /// <summary>Note l'instant du premier affichage interactif ; les appels suivants sont ignorés.</summary>
    public void SetStartTime(double instant)
    {
        if (double.IsNaN(this.debutInteractif))
        {
            this.debutInteractif = instant;
        }
    }

    /// <summary>
    /// Le signal doit-il être joué ? Vérifie le délai écoulé depuis le premier affichage
    /// interactif, le plancher du clic, l'étagement du survol et la répétition sur une même source.
    /// </summary>
    public bool ShouldPlay(RennoNo.Sons.SonDuLauncher son, object? source, double instant)
    {
        // The explicit NaN test is needed because a comparison with NaN is always false, so the
        // subtraction alone would let sounds through. Example: a start at 10.0 and a call at 10.5
        // give 0.5 < 1, so the sound is refused.
        if (double.IsNaN(this.debutInteractif) || instant - this.debutInteractif < StartupDelay.TotalSeconds)
        {
            return false;
        }

        if (son == RennoNo.Sons.SonDuLauncher.Clic)
        {
            if (instant - this.dernierClic < ClickCooldown.TotalSeconds)
            {
                return false;
            }

            // Clicks never update the hover state. A click does not delay a hover sound, and a
            // hover sound does not delay a click.
            this.dernierClic = instant;
            return true;
        }

        if (instant - this.dernierSignal < SourceCooldown.TotalSeconds)
        {
            return false;
        }

        // Même source rejouée trop tôt — avalé.
        if (source is not null && this.derniereSource is not null && this.derniereSource.TryGetTarget(out var precedente) && precedente == source
            && instant - this.dernierSignal < RepeatCooldown.TotalSeconds)
        {
            return false;
        }

        // The source is held weakly so the throttle does not keep it alive. With calls 0.2 s
        // apart, a different source passes, while the same source is refused until 0.4 s have gone
        // by.
        this.dernierSignal = instant;
        this.derniereSource = source is null ? null : new WeakReference<object>(source);
        return true;
    }
}
