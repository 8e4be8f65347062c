using App.Effects;
using Avalonia.Controls;
using Avalonia.Media;
using RennoNo.Effets.Rendara;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Une couche du décor du rendara, que le pointeur traverse : elle se peint d'après la géométrie du
/// trou noir (<see cref="BlackHoleLayout"/>) de l'écran courant, à sa taille.
/// </summary>
public abstract class CoucheDuRendara : Control
{
    private EcranDuRendara? _ecran;

    static CoucheDuRendara()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<CoucheDuRendara>(false);
        AffectsRender<CoucheDuRendara>(BoundsProperty);
    }

    public EcranDuRendara? Ecran
    {
        get => _ecran;
        set
        {
            if (_ecran != value)
            {
                _ecran = value;
                InvalidateVisual();
            }
        }
    }

    public sealed override void Render(DrawingContext context)
    {
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        Peindre(context, BlackHoleLayout.CreateLayout(Bounds.Width, Bounds.Height, _ecran.GetValueOrDefault()));
    }

    protected abstract void Peindre(DrawingContext context, BlackHoleLayout place);
}
