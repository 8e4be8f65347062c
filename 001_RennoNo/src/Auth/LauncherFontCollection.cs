/*
 * Registers the fonts embedded under the assets path with Avalonia's font manager as one named
 * collection. Each lookup goes through TryGetGlyphTypeface. That method first checks a locked
 * cache keyed by name, style, weight and stretch, and only then asks the base embedded collection.
 */
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace Auth;

/// <summary>
/// Collection de polices embarquée dans l'EXE du launcher : expose les polices du dossier
/// <c>Assets/Fonts</c> sous la clé <see cref="LauncherFontKey"/> pour qu'Avalonia puisse les résoudre.
/// Chaque variante résolue est mémorisée.
/// </summary>
public sealed class LauncherFontCollection : EmbeddedFontCollection
{
    /// <summary>Nom de la collection embarquée, référençable dans <c>FontFamily</c>.</summary>
    public const string LauncherFontKey = "fonts:Launcher";

    /// <summary>Emplacement des polices embarquées.</summary>
    public const string FontsAssetPath = "avares://RennoNo/Assets/Fonts";

    /// <summary>
    /// Only successful lookups are stored here. A failed lookup is not remembered, so it goes back
    /// to the base collection every time.
    /// </summary>
    private readonly Dictionary<(string, FontStyle, FontWeight, FontStretch), IGlyphTypeface?> cache = new();
    private readonly object verrou = new();

    /// <summary>Socle de la collection embarquée.</summary>
    public LauncherFontCollection()
        : base(new Uri(LauncherFontKey), new Uri(FontsAssetPath))
    {
    }

    /// <summary>Enregistre une nouvelle collection auprès du gestionnaire de polices.</summary>
    public static void Register(global::Avalonia.Media.FontManager fontManager)
    {
        ArgumentNullException.ThrowIfNull(fontManager, "fontManager");
        // Each call adds a new instance, and each instance starts with an empty cache.
        fontManager.AddFontCollection(new LauncherFontCollection());
    }

    /// <summary>Résout la variante d'un nom de police — une fois par tuple nom/style/poids/étirement.</summary>
    public override bool TryGetGlyphTypeface(
        string name, FontStyle style, FontWeight weight, FontStretch stretch,
        [global::System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IGlyphTypeface? glyphTypeface)
    {
        var cle = (name, style, weight, stretch);
        // The lock covers both the cache check and the base lookup. Concurrent callers asking for
        // the same key are serialized, so the second one finds the first one's result in the
        // cache.
        lock (this.verrou)
        {
            if (this.cache.TryGetValue(cle, out glyphTypeface))
            {
                return true;
            }

            if (!base.TryGetGlyphTypeface(name, style, weight, stretch, out glyphTypeface))
            {
                return false;
            }

            this.cache[cle] = glyphTypeface;
            return true;
        }
    }
}
