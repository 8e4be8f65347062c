/*
 * Tracks a breathing phase in [0, 1) and turns it into an opacity that eases from 1 down to 0.55
 * and back over 12 seconds. Avancer moves the phase by the clamped elapsed time. When breathing
 * stops, the phase runs on to the end of its period and rests at zero, while Figer resets it at
 * once.
 */
namespace RennoNo.Controls.Rendara;

/// <summary>
/// LA PARTITION DE LA LUEUR au repos : un souffle lent qui module l'opacité.
/// </summary>
public sealed class PartitionDeLaLueur
{
    /// <summary>La période du souffle, en secondes.</summary>
    public const double PeriodeDuSouffle = 12.0;

    /// <summary>
    /// L'opacité au plus profond du creux : la lueur ne disparaît jamais.
    /// </summary>
    public const double CreuxDeLaLueur = 0.55;

    /// <summary>Images par seconde du souffle au repos.</summary>
    public const int ImagesDuSouffle = 8;

    /// <summary>Au-delà, un souffle brisé ne rattrape pas le temps de cet écart.</summary>
    public const double PasMaximal = 0.25;

    private double _phase;
    /// <summary>
    /// NaN until the first Avancer, so the first call advances by zero.
    /// </summary>
    private double _dernier = double.NaN;

    /// <summary>
    /// Le souffle ne se tait pas tout seul : sans respirer, il avance encore
    /// jusqu'au bout de sa période, puis s'arrête à la teinte pleine.
    /// </summary>
    public bool Respire { get; set; }

    /// <summary>
    /// L'<c>Opacity</c> du contrôle : pleine à la phase zéro, au creux à
    /// mi-période.
    /// </summary>
    public double Opacite => 1.0 - (1.0 - CreuxDeLaLueur) * (1.0 - Math.Cos(2.0 * Math.PI * _phase)) / 2.0;

    /// <summary>
    /// Le repos figé ne demande rien ; le souffle bat
    /// <see cref="ImagesDuSouffle"/>.
    /// </summary>
    public int ImagesParSecondeVoulues() =>
        Respire || _phase > 0 ? ImagesDuSouffle : 0;

    public void Avancer(double maintenant)
    {
        // The gap is clamped to [0, 0.25] s: after a 3 s stall the phase moves only 0.25 / 12 ≈
        // 0.021, and a clock going backwards moves nothing.
        double breve = double.IsNaN(_dernier)
            ? 0
            : Math.Clamp(maintenant - _dernier, 0, PasMaximal);

        _dernier = maintenant;

        if (Respire || _phase > 0)
        {
            double phase = _phase + breve / PeriodeDuSouffle;

            // Past a full period a breathing phase wraps (1.01 becomes 0.01), while a stopping one
            // lands on 0, at full opacity, and then asks for 0 images per second.
            if (phase >= 1)
                phase = Respire ? phase % 1 : 0;

            _phase = phase;
        }
    }

    public void Figer()
    {
        _phase = 0;
        // Resetting the last time as well keeps the next Avancer from counting the frozen
        // interval.
        _dernier = double.NaN;
    }
}
