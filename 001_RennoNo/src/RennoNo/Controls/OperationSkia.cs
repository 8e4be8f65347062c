using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;

namespace RennoNo.Controls;

/// <summary>
/// Un dessin fait directement sur le canevas Skia du rendu, dans <paramref name="bornes"/> : il ne
/// répond à aucun pointeur, n'est égal à aucun autre et se peint par <see cref="Peindre"/> quand le
/// rendu prête son canevas.
/// </summary>
public abstract class OperationSkia(Rect bornes) : ICustomDrawOperation
{
    public Rect Bounds => bornes;

    public bool HitTest(Point p) => false;

    public bool Equals(ICustomDrawOperation? other) => false;

    public void Render(ImmediateDrawingContext context)
    {
        if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } support)
            return;
        using ISkiaSharpApiLease bail = support.Lease();
        Peindre(bail);
    }

    protected abstract void Peindre(ISkiaSharpApiLease bail);

    public void Dispose()
    {
    }
}
