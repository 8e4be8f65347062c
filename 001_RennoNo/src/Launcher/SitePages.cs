using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Les pages du site, dans la langue du joueur, et la preuve qu'une adresse en est une.
/// </summary>
public static class SitePages
{
    /// <summary>L'adresse de la page dans la langue donnée.</summary>
    public static Uri PageUri(PageDuSite page, string langue)
        => new(new Uri(LauncherConstants.WebsiteUrl), $"/{Uri.EscapeDataString(langue)}/{page.ToString().ToLowerInvariant()}");

    /// <summary>Vrai pour une adresse https du site, et d'aucun autre hôte.</summary>
    public static bool IsSitePage(Uri? adresse)
        => adresse is { IsAbsoluteUri: true }
            && adresse.Scheme == Uri.UriSchemeHttps
            && string.Equals(adresse.Host, LauncherConstants.WebsiteHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>L'adresse de la page telle qu'un texte la cite.</summary>
    public static string PageLookupKey(PageDuSite page, string langue) => PageUri(page, langue).AbsoluteUri;
}
