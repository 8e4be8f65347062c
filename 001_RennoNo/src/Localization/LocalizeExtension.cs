using Avalonia;
using RennoNo.Services;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Localization;

/// <summary>
/// Extension de balisage. Réactive aux changements de langue et de page appliquée,
/// lie les valeurs à <see cref="LanguageNotifier.Instance"/> pour
/// que la mise à jour voyage vers les contrôles visibles.
/// </summary>
/// <example>
/// <code><![CDATA[
/// <TextBlock Text="{l:Localize Key=Connexion.Titre}" />
/// ]]></code>
/// </example>
public sealed class LocalizeExtension : MarkupExtension
{
    private string _key = string.Empty;
    private bool _capitales;
    private string? _pages;

    /// <summary>Constructeur XAML vide, chemin bindé de l’interface.</summary>
    public LocalizeExtension() { }

    /// <summary>Crée le balisage avec une clé initiale explicite.</summary>
    public LocalizeExtension(string key) => _key = key;

    /// <summary>Clé du message dans les ressources actives.</summary>
    public string Key { get => _key; set => _key = value; }

    /// <summary>Vrai pour mettre la valeur en capitales.</summary>
    public bool Capitales { get => _capitales; set => _capitales = value; }

    /// <summary>Pages séparées par <c>;</c> dont le résultat doit aussi suivre l’annonce.</summary>
    /// <example><c>Pages="Connexion;Telechargement"</c></example>
    public string? Pages { get => _pages; set => _pages = value; }

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var pages = ParsePages(Pages);
        var contexte = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        if (contexte?.TargetProperty is AvaloniaProperty)
        {
            return pages is null ? CreateCasedBinding(Key, Capitales) : CreatePagesBinding(Key, pages);
        }

        if (pages is not null)
        {
            return new PageLinkConverter(pages).FormatText(Key);
        }

        var valeur = Localizer.Translate(Key);
        return Capitales ? RennoNo.Converters.Capitales.Appliquer(valeur) : valeur;
    }

    /// <summary>Analyse la liste de pages séparées par <c>;</c> ; null quand elle est vide.</summary>
    public static IReadOnlyList<PageDuSite>? ParsePages(string? pages)
    {
        if (string.IsNullOrWhiteSpace(pages))
        {
            return null;
        }

        var resultat = new List<PageDuSite>();
        foreach (var entree in pages.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Enum.TryParse<PageDuSite>(entree, false, out var page) || !Enum.IsDefined(page))
            {
                throw new ArgumentException($"Page du site inconnue dans la liste du contrat : '{entree}'.", nameof(pages));
            }

            resultat.Add(page);
        }
        return resultat;
    }

    /// <summary>Binding bridé à des pages explicites, même chemin que les bindings simples.</summary>
    public static Binding CreatePagesBinding(string key, IReadOnlyList<PageDuSite> pages)
        => new(nameof(LanguageNotifier.Langue), BindingMode.Default)
        {
            Source = LanguageNotifier.Instance,
            Mode = BindingMode.OneWay,
            Converter = new PageLinkConverter(pages),
            ConverterParameter = key,
        };

    /// <summary>Binding brut mono-directionnel, sans capitales.</summary>
    public static Binding CreateBinding(string key) => CreateCasedBinding(key, false);

    /// <summary>Binding localisé ; <paramref name="capitales"/> met la valeur en capitales.</summary>
    public static Binding CreateCasedBinding(string key, bool capitales)
        => new(nameof(LanguageNotifier.Langue), BindingMode.Default)
        {
            Source = LanguageNotifier.Instance,
            Mode = BindingMode.OneWay,
            Converter = capitales ? TextCaseConverter.EnCapitales : TextCaseConverter.Instance,
            ConverterParameter = key,
        };
}
