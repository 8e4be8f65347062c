using Melvato.Shared.Nouvelles;

namespace Launcher;

/// <summary>
/// Lit le fichier des nouvelles du jeu (<see cref="FichierDesNouvelles"/>), dans ses deux langues.
/// </summary>
public sealed class NewsClient
{
    /// <summary>Le nombre de nouvelles gardées, dans l'ordre du fichier.</summary>
    public const int NouvellesAuPlus = 10;

    private readonly HttpClient? _http;

    public NewsClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    private NewsClient()
    {
    }

    /// <summary>Un lecteur qui ne lit rien.</summary>
    public static NewsClient Muettes { get; } = new();

    /// <summary>
    /// Les nouvelles du fichier. Une absence, une coupure ou un fichier illisible donne une liste
    /// vide : les nouvelles ne bloquent rien.
    /// </summary>
    public async Task<IReadOnlyList<NouvelleDuFichier>> GetNewsAsync(CancellationToken ct = default)
    {
        if (_http is null)
        {
            return [];
        }

        try
        {
            var octets = await ContentReader.LireBorneeAsync(_http, FichierDesNouvelles.Chemin,
                FichierDesNouvelles.OctetsAuPlus, ct).ConfigureAwait(false);
            return FichierDesNouvelles.Lire(octets, NouvellesAuPlus, avertissement => Logger.Courant.Warn(avertissement, null));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            Logger.Courant.Warn(ex.Message, ex);
            return [];
        }
    }
}
