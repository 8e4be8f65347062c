using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Lit le flux des nouvelles publiées pour le lanceur.
/// </summary>
public sealed class CatalogClient
{
    /// <summary>Taille maximale de la réponse acceptée.</summary>
    public const int MaxResponseBytes = 262144;

    private readonly HttpClient _http;

    private readonly TimeProvider _horloge;

    /// <summary>
    /// Crée le lecteur du flux.
    /// </summary>
    /// <param name="http">
    /// Client HTTP dont le délai borne la lecture.
    /// </param>
    /// <param name="horloge">
    /// Source temporelle du délai.
    /// </param>
    public CatalogClient(HttpClient http, TimeProvider? horloge = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _horloge = horloge ?? TimeProvider.System;
    }

    /// <summary>Nouvelles publiées.</summary>
    /// <remarks>
    /// Une absence, une coupure ou un lot vicié donne une liste vide : le flux est
    /// facultatif et ne bloque pas le lancement.
    /// </remarks>
    public async Task<IReadOnlyList<NewsArticle>> FetchAsync(CancellationToken jeton = default)
    {
        using var coupure = new CancellationTokenSource(_http.Timeout, _horloge);
        using var jetonLie = CancellationTokenSource.CreateLinkedTokenSource(coupure.Token, jeton);
        try
        {
            var octets = await ContentReader.LireBorneeAsync(_http, AdressesPubliques.FluxNouvellesJeu, MaxResponseBytes, jetonLie.Token).ConfigureAwait(false);
            return ContentReader.Lire<List<NewsArticle>>(octets) ?? [];
        }
        catch
        {
            return Array.Empty<NewsArticle>();
        }
    }
}
