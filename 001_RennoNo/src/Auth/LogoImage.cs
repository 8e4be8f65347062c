/*
 * Loads the brand logo from the embedded assets once, the first time Image is read, and decodes it
 * straight to a 96-pixel height. A failure of one of the filtered kinds is logged and stored as
 * null, so later reads return null without trying again.
 */
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Auth;

/// <summary>
/// Le logo de marque rastérisé à sa hauteur d'usage, décodé une seule fois, paresseusement, depuis
/// <c>Assets/Embleme/logo-marque.webp</c>. Échec de décodage ⸺ <see langword="null"/>.
/// </summary>
public static class LogoImage
{
    /// <summary>URI de l'actif du logo.</summary>
    public const string LogoPath = "avares://RennoNo/Assets/Embleme/logo-marque.webp";

    /// <summary>Hauteur de rastérisation en pixels.</summary>
    public const int LogoHeight = 96;

    /// <summary>
    /// A Lazy built from a factory runs that factory once, even when the first reads happen at the
    /// same time on several threads.
    /// </summary>
    private static readonly Lazy<Bitmap?> logo = new(Charger);

    /// <summary>Le bitmap de marque décodé (mémorisé) ; <see langword="null"/> si l'actif est absent ou illisible.</summary>
    public static Bitmap? Image => LogoImage.logo.Value;

    private static Bitmap? Charger()
    {
        // Exceptions that are not in the filter are not caught here and surface from Image.
        try
        {
            using Stream flux = AssetLoader.Open(new Uri(LogoImage.LogoPath));
            return Bitmap.DecodeToHeight(flux, LogoHeight, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exc) when (exc is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            global::Launcher.Logger.Courant.Signaler("Marque : logo de marque illisible, je déclare l'emblème absent", exc);
            return null;
        }
    }
}
