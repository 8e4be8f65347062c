/*
 * Runs the window's dive as a live effect on the shared effect clock, repainting its layers from
 * elapsed time until it is stopped. Populate fills the main window either through DeferredAction
 * or by loading its markup.
 */
using App.Effects;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Localization;
using RennoNo.Effets;

namespace RennoNo.Views;

/// <summary>
/// Fenêtre principale du launcher.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Le plongeon en marche. Il est posé sur l'horloge comme un effet
    /// vivant et rien d'autre.</summary>
    private sealed class PlongeonDuRendara : IEffetVivant
    {
        private readonly MainWindow _fenetre;
        private readonly SceneTiming _temps;
        private readonly EffectScheduler _horloge;
        /// <summary>
        /// Clock time at construction; Battre works on the time elapsed since then, so the fade
        /// starts from zero.
        /// </summary>
        private readonly double _debut;
        private bool _arrete;

        /// <summary>
        /// Constructing the effect is enough to start it, because it adds itself to the clock.
        /// </summary>
        public PlongeonDuRendara(MainWindow fenetre, SceneTiming temps, EffectScheduler horloge)
        {
            _fenetre = fenetre;
            _temps = temps;
            _horloge = horloge;
            _debut = horloge.Maintenant;
            horloge.AddEffect(this);
        }

        public int ImagesParSeconde(double maintenant) => _arrete ? 0 : 30;

        public double ProchaineImage(double maintenant) => double.PositiveInfinity;

        public void Battre(double maintenant)
        {
            if (!_arrete)
            {
                _fenetre.PoserLesCouchesDuPlongeon(BlackHoleLayout.ComputeEclipseFade(maintenant - _debut, _temps));
            }
        }

        public void Figer()
        {
        }

        /// <summary>
        /// The flag is raised before the effect leaves the clock, so a beat delivered afterwards
        /// paints nothing and the frame rate reads zero.
        /// </summary>
        public void Arreter()
        {
            _arrete = true;
            _horloge.RemoveEffect(this);
        }
    }

    private static void Populate(MainWindow fenetre)
    {
        if (DeferredAction != null)
        {
            DeferredAction(fenetre);
            return;
        }

        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), fenetre);
    }
}
