using SkiaSharp;
using System;
using System.IO;
using App.Effects;

namespace Localization;

/// <summary>
/// Construit l'image de fond, d'après la ressource <c>Background/fond-du-rendara.webp</c> du
/// <c>RennoNo</c>.
/// </summary>
public static class BackgroundLoader
{
    /// <summary>
    /// Clé canonique de la ressource du paysage de fond.
    /// </summary>
    public const string BackgroundUri = "avares://RennoNo/Assets/Background/fond-du-rendara.webp";

    /// <summary>
    /// Lit un paysage encodé et produit l'image, avec son motif verre quand on le réclame.
    /// </summary>
    /// <returns>L'image, ou <c>null</c> quand les octets ne décodent pas en une image.</returns>
    public static BackgroundImage? LoadBackground(Stream flux, bool avecVerre)
    {
        ArgumentNullException.ThrowIfNull(flux);

        using var data = SKData.Create(flux);

        if (data is null)
        {
            return null;
        }

        var decode = SKBitmap.Decode(data);

        if (decode is null)
        {
            return null;
        }

        try
        {
            SizedImage? verre = avecVerre ? CreateThumbnail(decode) : null;

            decode.SetImmutable();

            var image = SKImage.FromBitmap(decode);

            if (image is null)
            {
                // Le verre part avec son image ou pas du tout.
                verre?.Image.Dispose();
                return null;
            }

            return new BackgroundImage(image, verre);
        }
        finally
        {
            decode.Dispose();
        }
    }

    /// <returns>Le motif à demi-échelle, ou <c>null</c> quand la réduction échoue.</returns>
    public static SizedImage? CreateThumbnail(SKBitmap source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Demi-échelle de l'image source, la taille d'origine étant conservée à côté du motif.
        var info = new SKImageInfo(Math.Max(1, source.Width / 2), Math.Max(1, source.Height / 2), SKColorType.Rgba8888, SKAlphaType.Premul);
        using var small = source.Resize(info, SKFilterQuality.Medium);

        var image = small is null ? null : SKImage.FromBitmap(small);

        return image is null ? null : new SizedImage(image, new SKSize(source.Width, source.Height));
    }
}
