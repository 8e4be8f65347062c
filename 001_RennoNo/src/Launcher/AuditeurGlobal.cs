using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using Launcher.Core;
using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Capture les exceptions non traitées du launcher (AppDomain, tâches non observées) et les publie
/// au service d'audit. Les rapports restés en attente dans le journal sont rejoués à part.
/// </summary>
public sealed class ReportUploader
{
    private readonly HttpClient http;
    private readonly UserSession session;
    private readonly Journal journal;
    private const int Retentatives = 5;
    public ReportUploader(HttpClient http, UserSession session, Journal? journal = null)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.journal = journal ?? Journal.Courant;
    }
    /// <summary>Indique si l'exception est fatale (mémoire, violation d'accès, programme ou image
    /// invalide, échec d'initialisation de type) et ne doit pas être traitée.</summary>
    public static bool IsFatal(Exception ex)
    {
        return ex is OutOfMemoryException
            || ex is AccessViolationException
            || ex is InvalidProgramException
            || ex is System.Runtime.InteropServices.SEHException
            || ex is BadImageFormatException
            || ex is TypeInitializationException;
    }
    /// <summary>Route une exception d'arrière-plan non fatale vers un handler injecté (journal, modal).</summary>
    public static bool TryHandle(Exception ex, Action<Exception> handler)
    {
        ArgumentNullException.ThrowIfNull(ex);
        ArgumentNullException.ThrowIfNull(handler);
        if (IsFatal(ex)) return false; // laisse la propagation native agir.
        InstallationLogger.LogDebug(ex);
        handler(ex);
        return true;
    }
    /// <summary>Crée un handler AppDomain qui consigne toute exception non traitée dans le journal fourni.</summary>
    public static UnhandledExceptionEventHandler CreateUnhandledHandler(Journal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        return (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                journal.EnregistrerFatal(ex, "AppDomain.UnhandledException");
            }
        };
    }
    public void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += GererSurArrierePlan;
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception, "crash background", isTerminating: false);
            e.SetObserved();
        };
    }
    private void GererSurArrierePlan(object _, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            Report(ex, "AppDomain.UnhandledException", e.IsTerminating);
    }
    public void Report(Exception ex, string contexte, bool isTerminating)
    {
        ArgumentNullException.ThrowIfNull(ex);
        if (isTerminating)
        {
            journal.EnregistrerFatal(ex, contexte);
            return;
        }
        journal.Debug($"Exception {contexte}", ex);
        _ = ReportAsync(ex, contexte, isTerminating: false);
    }
    /// <summary>Publie le rapport une seule fois ; tout échec d'envoi est ignoré.</summary>
    public async Task ReportAsync(Exception ex, string contexte, bool isTerminating, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ex);
        try
        {
            await PostAsync(ReportPayload.Construire(ex, contexte, isTerminating), ct).ConfigureAwait(false);
        }
        catch
        {
            // L'audit ne doit jamais faire échouer l'appelant.
        }
    }
    private async Task PostAsync(ReportPayload rapport, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/launcher/audit");
        request.Content = JsonContent.Create(rapport);
        if (!string.IsNullOrEmpty(session.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        await EnvoyerAsync(request, ct).ConfigureAwait(false);
    }
    /// <summary>Rejoue au plus cinq rapports en attente du journal et renvoie le nombre publiés.
    /// Un rapport accepté ou refusé comme invalide (400) est supprimé.</summary>
    public async Task<int> UploadPendingAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(session.AccessToken))
            return 0;
        int publies = 0;
        int tentatives = 0;
        foreach (string chemin in journal.LirePending())
        {
            if (tentatives++ >= Retentatives)
                break;
            try
            {
                string brut = await File.ReadAllTextAsync(chemin, ct).ConfigureAwait(false);
                using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/launcher/audit");
                request.Content = new StringContent(PathRedactor.Redact(brut), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                HttpStatusCode statut = await EnvoyerAsync(request, ct).ConfigureAwait(false);
                bool succes = (int)statut is >= 200 and <= 299;
                if (succes || statut == HttpStatusCode.BadRequest)
                {
                    File.Delete(chemin);
                    publies += succes ? 1 : 0;
                }
            }
            catch (Exception anterieur) when (anterieur is HttpRequestException
                                      or TaskCanceledException
                                      or IOException
                                      or UnauthorizedAccessException)
            {
                journal.Avertir($"Drain pending: échec publish {Path.GetFileName(chemin)}", anterieur);
            }
        }
        if (publies > 0)
            journal.Info($"{publies} rapport(s) rejoué(s) avec succès");
        return publies;
    }
    private async Task<HttpStatusCode> EnvoyerAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        return response.StatusCode;
    }
}
/// <summary>Estime le débit et le temps restant d'un transfert sur une fenêtre glissante bornée,
/// pour éviter les prédictions ETA absurdes quand le débit chute à quelques centaines d'octets/s.</summary>
public sealed class ThroughputEstimator
{
    /// <summary>Durée maximale ETA annoncée — au-delà, l'ETA est inutilisable et tombe à -1.</summary>
    public static readonly TimeSpan MaxEstimate = TimeSpan.FromHours(48);
    public static readonly TimeSpan MinElapsed = TimeSpan.FromSeconds(1.5);
    /// <summary>Fenêtre glissante : les échantillons de plus de 8 s sont écartés, en gardant toujours
    /// au moins les deux plus récents.</summary>
    public static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(8);
    private readonly TimeProvider Horloge;
    private readonly Queue<(long ticks, long octets)> echantillons = new();
    private long dernierOctets = -1;
    public ThroughputEstimator(TimeProvider horloge)
    {
        ArgumentNullException.ThrowIfNull(horloge);
        Horloge = horloge;
    }
    /// <summary>Octets par seconde, 0 avant le premier intervalle valide.</summary>
    public double OctetsParSeconde { get; private set; }
    /// <summary>Secondes restantes estimées, -1 si indisponible ou au-delà de <see cref="MaxEstimate"/>.</summary>
    public double SecondesRestantes { get; private set; } = -1;
    /// <summary>Enregistre un offset ou un cumul d'octets. <paramref name="totalOctets"/> sert au
    /// calcul du temps restant.</summary>
    public void RecordSample(long offsetOuCumule, long totalOctets)
    {
        if (offsetOuCumule < dernierOctets)
            Reset();
        var maintenant = Horloge.GetTimestamp();
        echantillons.Enqueue((maintenant, offsetOuCumule));
        dernierOctets = offsetOuCumule;
        while (echantillons.Count > 2 && Horloge.GetElapsedTime(echantillons.Peek().ticks, maintenant) > SampleWindow)
            echantillons.Dequeue();
        var (ticksAncien, octetsAncien) = echantillons.Peek();
        var dt = Horloge.GetElapsedTime(ticksAncien, maintenant);
        OctetsParSeconde = dt >= MinElapsed && offsetOuCumule > octetsAncien
            ? (offsetOuCumule - octetsAncien) / dt.TotalSeconds
            : 0;
        double secondesRestantes = OctetsParSeconde > 0 && totalOctets > offsetOuCumule
            ? (totalOctets - offsetOuCumule) / OctetsParSeconde
            : -1;
        SecondesRestantes = secondesRestantes > MaxEstimate.TotalSeconds ? -1 : secondesRestantes;
    }
    /// <summary>Reset à la valeur de réinitialisation (fenêtre, dernier, OctetsParSeconde=0, ETA=-1).</summary>
    public void Reset()
    {
        echantillons.Clear();
        dernierOctets = -1;
        OctetsParSeconde = 0;
        SecondesRestantes = -1;
    }
}
public sealed record RefusalRecord(
    IssueDuChoix Issue,
    RefusalReason? Refus,
    string? Chemin,
    string? AncienneGardee)
{
    internal static RefusalRecord Refused(MotifDeRefus motif, params string[] arguments) =>
        new(IssueDuChoix.Refuse, RefusalReason.Create(motif, arguments), null, null);

    internal static RefusalRecord FromReason(RefusalReason refus) =>
        new(IssueDuChoix.Refuse, refus, null, null);
}
