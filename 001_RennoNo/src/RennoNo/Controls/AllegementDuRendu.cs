using App.Effects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;

namespace RennoNo.Controls;

/// <summary>
/// Fait le ménage du cache de Skia sur le fil du rendu, à la demande.
///
/// La demande se dépose et le contrôle se redessine ; le rendu suivant la joue une seule fois, puis
/// l'action qui suit part sur le fil de l'interface.
/// </summary>
public sealed class AllegementDuRendu : Control
{
    private DemandeDAllegement? _demande;
    private int _menagesFaits;

    static AllegementDuRendu()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<AllegementDuRendu>(false);
        FocusableProperty.OverrideDefaultValue<AllegementDuRendu>(false);
    }

    /// <summary>
    /// Le nombre de ménages exécutés.
    /// </summary>
    public int MenagesFaits => Volatile.Read(ref _menagesFaits);

    /// <summary>
    /// Vrai tant qu'une demande n'est pas servie. Une seule à la fois : la suivante prend la place.
    /// </summary>
    public bool EnAttente => Volatile.Read(ref _demande) is not null;

    /// <summary>
    /// Demande un ménage, joué au prochain rendu.
    /// </summary>
    public void Demander(DemandeDAllegement demande)
    {
        ArgumentNullException.ThrowIfNull(demande);

        Volatile.Write(ref _demande, demande);
        InvalidateVisual();
    }

    /// <summary>
    /// Retire la demande en attente si elle n'a pas été jouée.
    /// </summary>
    public void Annuler() => Volatile.Write(ref _demande, null);

    /// <summary>
    /// Fait le ménage du cache de Skia. Le profond purge toutes les ressources de la carte au lieu de
    /// ne libérer que celles qui ne sont pas verrouillées ; s'il y a un fond, c'est lui qui en décide.
    /// </summary>
    public static void FaireLeMenage(GRContext? carte, bool profond, ImageDecodeCache? fond, int? reveilsDuFond = null)
    {
        var controlerDeNouveau = profond && (fond is null || (reveilsDuFond is { } reveils ? fond.SuspendIfUnchanged(reveils) : RelacherSansNumero(fond)));

        SKGraphics.PurgeAllCaches();

        if (carte is null || carte.IsAbandoned)
        {
            return;
        }

        if (controlerDeNouveau)
        {
            carte.PurgeResources();
        }
        else
        {
            carte.PurgeUnlockedResources(false);
        }
    }

    private static bool RelacherSansNumero(ImageDecodeCache fond)
    {
        fond.Suspend();
        return true;
    }

    public override void Render(DrawingContext context)
    {
        var demande = Volatile.Read(ref _demande);
        if (demande is null)
        {
            return;
        }

        context.Custom(new Operation(this, demande));
    }

    /// <summary>
    /// Joue la demande, une seule fois même si plusieurs opérations arrivent : la première en
    /// possession de la demande la retire et fait le ménage.
    /// </summary>
    private void Jouer(DemandeDAllegement demande, GRContext? carte)
    {
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _demande, null, demande), demande))
        {
            return;
        }

        FaireLeMenage(carte, demande.Profond, demande.Fond, demande.ReveilsDuFond);
        Interlocked.Increment(ref _menagesFaits);

        Dispatcher.UIThread.Post(() => demande.Ensuite?.Invoke());
    }

    private sealed class Operation(AllegementDuRendu proprietaire, DemandeDAllegement demande)
        : ICustomDrawOperation
    {
        private readonly AllegementDuRendu _proprietaire = proprietaire;
        private readonly DemandeDAllegement _demande = demande;

        public Rect Bounds { get; } = new(0, 0, 1, 1);

        public bool HitTest(Point p) => false;

        public bool Equals(ICustomDrawOperation? other)
            => other is Operation autre && ReferenceEquals(autre._demande, _demande);

        public void Render(ImmediateDrawingContext context)
        {
            // Le bail est le seul accès aux fonctionnalités Skia ; sans lui, pas de carte à purger.
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is { } support)
            {
                using var bail = support.Lease();
                _proprietaire.Jouer(_demande, bail.GrContext);
            }
            else
            {
                // Pas de backend Skia : le ménage part sans carte.
                _proprietaire.Jouer(_demande, null);
            }
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Une demande d'allégement du rendu.
/// </summary>
/// <param name="Profond">Purger toutes les ressources de la carte, pas seulement celles qui sont libres.</param>
/// <param name="Fond">Le fond à mettre au repos pendant le ménage.</param>
/// <param name="Ensuite">Exécuté sur le fil de l'interface quand le ménage est fait.</param>
/// <param name="ReveilsDuFond">Le nombre de réveils du fond attendu, s'il est connu.</param>
public sealed record DemandeDAllegement(bool Profond, ImageDecodeCache? Fond, Action Ensuite, int? ReveilsDuFond = null);
