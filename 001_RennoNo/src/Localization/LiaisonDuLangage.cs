using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using RennoNo.Converters;

namespace Localization;

/// <summary>
/// Traduit une clé d'affichage portée en paramètre du lien de données.
/// <para>
/// <see cref="LanguageNotifier.Langue"/> est porté en source pour que la cible du lien s'abonne au
/// changement de langue ; ce convertisseur ignore la valeur portée et reconstruit le texte à chaque
/// passage de liaison.
/// </para>
/// <para>
/// L'instance <see cref="Instance"/> rend le texte traduit tel quel. L'instance
/// <see cref="EnCapitales"/> le passe en plus par <c>Capitales.Appliquer</c>, pour les libellés
/// de titre.
/// </para>
/// </summary>
public sealed class TextCaseConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// Instance du texte traduit tel quel.
    /// </summary>
    public static TextCaseConverter Instance => texteDOrigine;

    /// <summary>
    /// Instance pour les libellés de titre.
    /// </summary>
    public static TextCaseConverter EnCapitales => texteEnCapitales;

    /// <inheritdoc />
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var texte = Localizer.Translate(parameter as string ?? string.Empty);

        return capitales ? RennoNo.Converters.Capitales.Appliquer(texte) : texte;
    }

    /// <inheritdoc />
    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotSupportedException(Resources.StringTable.aEu());
    }

    private static readonly TextCaseConverter texteDOrigine = new(capitales: false);
    private static readonly TextCaseConverter texteEnCapitales = new(capitales: true);

    private readonly bool capitales;

    private TextCaseConverter(bool capitales)
    {
        this.capitales = capitales;
    }
}

/// <summary>
/// Substitue dans la clé d'affichage les pages du site portées par ce convertisseur.
/// <para>
/// Même forme de liaison que <see cref="TextCaseConverter"/> : la clé est portée en paramètre, et
/// chaque page y est insérée à son rang, sous sa clé dans la langue courante.
/// </para>
/// </summary>
public sealed class PageLinkConverter : Avalonia.Data.Converters.IValueConverter
{
    private readonly RennoNo.Services.PageDuSite[] pages;

    /// <param name="pages">Pages à relier, dans l'ordre des paramètres de la clé.</param>
    public PageLinkConverter(System.Collections.Generic.IReadOnlyList<RennoNo.Services.PageDuSite> pages)
    {
        System.ArgumentNullException.ThrowIfNull(pages, Resources.StringTable.rT());
        var copie = new RennoNo.Services.PageDuSite[pages.Count];
        var index = 0;
        foreach (var page in pages)
        {
            copie[index] = page;
            index++;
        }

        this.pages = copie;
    }

    /// <inheritdoc />
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return FormatText(parameter as string ?? string.Empty);
    }

    /// <summary>
    /// Construit le texte dans la langue courante, avec chaque page à sa place.
    /// </summary>
    /// <param name="cle">Clé d'affichage dont la forme porte un paramètre par page.</param>
    /// <returns>La clé, traduite, avec chaque page à sa place.</returns>
    public string FormatText(string cle)
    {
        var arguments = new object[pages.Length];
        for (var i = 0; i < pages.Length; i++)
            arguments[i] = Launcher.SitePages.PageLookupKey(pages[i], Localizer.Langue);

        return Localizer.TranslateFormat(cle, arguments);
    }

    /// <inheritdoc />
    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotSupportedException(Resources.StringTable.aEu());
    }
}
