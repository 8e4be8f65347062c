using System;
using App.Effects;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Skia;
using Localization;
using SkiaSharp;

namespace RennoNo.Controls;

/// <summary>
/// Le paysage du fond de la fenêtre, comme image d'Avalonia : décodé hors du fil par sa réserve
/// (<see cref="ImageDecodeCache"/>, que le sommeil de la fenêtre relâche), monté sur la carte au
/// premier dessin, et peint par Skia.
/// </summary>
public sealed class ImageDuFond : IImage
{
    private static readonly Lazy<ImageDuFond> _deLaFenetre = new(() => new ImageDuFond(
        premier => BackgroundLoader.LoadBackground(AssetLoader.Open(new Uri(BackgroundLoader.BackgroundUri)), premier)!));

    public ImageDuFond(Func<bool, BackgroundImage> decoder)
    {
        Reserve = new ImageDecodeCache(decoder, Monter);
    }

    /// <summary>Le fond de la fenêtre principale.</summary>
    public static ImageDuFond DeLaFenetre => _deLaFenetre.Value;

    /// <summary>Lance le décodage du fond de la fenêtre, avant qu'elle ne se montre.</summary>
    public static void PreparerLeFondDeLaFenetre() => DeLaFenetre.Reserve.StartDecode();

    /// <summary>La réserve qui décode, monte et relâche l'image.</summary>
    public ImageDecodeCache Reserve { get; }

    /// <summary>La taille de référence du paysage (celle de <see cref="Viewport.Fit"/>).</summary>
    public Size Size { get; } = new(3053, 1577);

    public void Draw(DrawingContext context, Rect sourceRect, Rect destRect)
        => context.Custom(new Operation(this, sourceRect, destRect));

    private static SKImage Monter(SKImage image, object palier)
        => palier is GRContext carte ? image.ToTextureImage(carte) ?? image : image;

    private sealed class Operation(ImageDuFond fond, Rect source, Rect destination) : OperationSkia(destination)
    {
        protected override void Peindre(ISkiaSharpApiLease bail)
        {
            SKImage? image = fond.Reserve.GetImage(bail.GrContext, TimeSpan.FromMilliseconds(50));
            if (image is null)
                return;
            double ex = image.Width / fond.Size.Width;
            double ey = image.Height / fond.Size.Height;
            SKRect depuis = new((float)(source.X * ex), (float)(source.Y * ey), (float)(source.Right * ex), (float)(source.Bottom * ey));
            SKRect vers = new((float)Bounds.X, (float)Bounds.Y, (float)Bounds.Right, (float)Bounds.Bottom);
            using SKPaint peinture = new() { FilterQuality = SKFilterQuality.Medium };
            bail.SkCanvas.DrawImage(image, depuis, vers, peinture);
        }
    }
}
