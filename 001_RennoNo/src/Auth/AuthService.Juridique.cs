/*
 * The legal and support calls of AuthService, on the shared contracts of 003: the tester agreement
 * (ContratDesAcceptations) and the support form (ContratDuSupport). A refused call surfaces as the
 * ApiException of AppelerAsync; the support calls turn it into the state or issue their screen shows.
 */
using System.Net;
using Launcher.Core;
using Melvato.Shared.Juridique.Acceptations;
using Melvato.Shared.Juridique.Support;
using RennoNo.Services;

namespace Auth;

public sealed partial class AuthService
{
    /// <summary>Ce qui reste à accepter au compte, et ce qu'il a déjà accepté, lus dans la langue donnée.</summary>
    public Task<EtatDesAcceptations> LireLesAcceptationsAsync(string accessToken, string langue, CancellationToken ct = default)
        => EnvoyerAsync<EtatDesAcceptations>(HttpMethod.Get,
            $"{ContratDesAcceptations.Route.TrimStart('/')}?{ContratDesAcceptations.ParametreLangue}={Uri.EscapeDataString(langue)}",
            accessToken, null, ct);

    /// <summary>Accepte le texte nommé par la demande ; un refus lève une <see cref="ApiException"/> avec son code.</summary>
    public Task<AcceptationEnregistree> AccepterAsync(string accessToken, DemandeDAcceptation demande, CancellationToken ct = default)
        => EnvoyerAsync<AcceptationEnregistree>(HttpMethod.Post, ContratDesAcceptations.Route.TrimStart('/'), accessToken, demande, ct);

    /// <summary>Sonde le support avant d'offrir sa fiche.</summary>
    public async Task<EtatDuSupport> ApercevoirAsync(CancellationToken ct = default)
    {
        try
        {
            await EnvoyerAsync(HttpMethod.Get, ContratDuSupport.RouteDeLEtat.TrimStart('/'), null, null, ct).ConfigureAwait(false);
            return EtatDuSupport.Ouvert;
        }
        catch (ApiException refus)
        {
            return refus.Code == ContratDuSupport.CodeSupportSature ? EtatDuSupport.Sature : EtatDuSupport.Ferme;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return EtatDuSupport.Injoignable;
        }
    }

    /// <summary>Envoie la demande au support, avec le jeton du compte s'il y en a un.</summary>
    public async Task<SupportIssue> EnvoyerUneDemandeAuSupportAsync(DemandeAuSupport demande, string? jeton, CancellationToken ct = default)
    {
        try
        {
            DemandeAuSupportRecue recue = await EnvoyerAsync<DemandeAuSupportRecue>(
                HttpMethod.Post, ContratDuSupport.RouteDeLaDemande.TrimStart('/'), string.IsNullOrEmpty(jeton) ? null : jeton, demande, ct).ConfigureAwait(false);
            return new SupportIssue(NatureDeLIssue.Recue, RecueLe: recue.RecueLe);
        }
        catch (ApiException refus)
        {
            return refus switch
            {
                { Code: ContratDuSupport.CodeTropDeMessages } or { StatusCode: HttpStatusCode.TooManyRequests } => new(NatureDeLIssue.TropDeMessages, refus.Code, Attente: refus.Attente),
                { Code: ContratDuSupport.CodeSupportSature } => new(NatureDeLIssue.Saturee, refus.Code),
                { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone } => new(NatureDeLIssue.Fermee, refus.Code),
                { StatusCode: >= HttpStatusCode.InternalServerError or HttpStatusCode.Unauthorized } => new(NatureDeLIssue.ErreurDuServeur, refus.Code),
                { Code: not null } => new(NatureDeLIssue.Refusee, refus.Code),
                _ => new(NatureDeLIssue.Autre, refus.Code),
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportIssue(NatureDeLIssue.Injoignable);
        }
    }

    /// <summary>Le jeton du compte, obtenu sans rien demander au joueur ; <c>Lue</c> faux s'il n'y en a plus.</summary>
    public static async Task<(bool Lue, string? Jeton)> ObtenirAutomatiquementAsync(Func<CancellationToken, Task<string>> jetonDuCompte, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jetonDuCompte);
        try
        {
            string jeton = await jetonDuCompte(ct).ConfigureAwait(false);
            return (!string.IsNullOrEmpty(jeton), jeton);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return (false, null);
        }
    }
}
