/*
 * The tester agreement of the account: reads what the server shows on ContratDesAcceptations.Route and
 * sends the acceptance of the very text shown (version, language, fingerprint). Etat and Texte keep the
 * last reading; the server judges each acceptance with the shared contract and its refusal code says
 * whether the text moved, the box was missing or the session is gone.
 */
using System.Net;
using System.Text.Json;
using Auth;
using Launcher;
using Launcher.Core;
using Melvato.Shared.Juridique;
using Melvato.Shared.Juridique.Acceptations;

namespace RennoNo.Services;

/// <summary>Une lecture de l'accord : son état et, à accepter, le texte montré ; l'échec quand l'état reste inconnu.</summary>
public sealed record AgreementReadResult(EtatDeLAccord Etat, TexteAAccepter? Texte = null, Exception? Echec = null);

/// <summary>L'issue d'une acceptation, avec l'échec quand elle n'est pas partie.</summary>
public sealed record AcceptationResult(IssueDeLAcceptation Issue, Exception? Echec = null);

/// <summary>L'accord des testeurs du compte connecté : sa lecture et son acceptation.</summary>
public sealed class AcceptationService
{
    private readonly AuthService _auth;
    private readonly RefreshService _rafraichissement;

    public AcceptationService(AuthService auth, RefreshService rafraichissement)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _rafraichissement = rafraichissement ?? throw new ArgumentNullException(nameof(rafraichissement));
    }

    /// <summary>L'état connu depuis la dernière lecture.</summary>
    public EtatDeLAccord Etat { get; private set; }

    /// <summary>Le texte à accepter de la dernière lecture, ou rien.</summary>
    public TexteAAccepter? Texte { get; private set; }

    public Task<AgreementReadResult> ReadAsync(string langue, CancellationToken ct) => LireAsync(langue, ct);

    /// <summary>Relit l'accord au serveur, dans la langue d'affichage.</summary>
    public async Task<AgreementReadResult> LireAsync(string langue, CancellationToken ct = default)
    {
        AgreementReadResult lecture;
        try
        {
            string jeton = await _rafraichissement.GetAccessTokenAsync(ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Aucune session pour lire l'accord.");
            EtatDesAcceptations etat = await _auth.LireLesAcceptationsAsync(jeton, langue, ct).ConfigureAwait(false);
            TexteAAccepter? texte = etat.AAccepter.FirstOrDefault(t => t.Document == RegistreDesTextes.AccordDesTesteurs);
            lecture = texte is null ? new(EtatDeLAccord.Accepte) : new(EtatDeLAccord.AAccepter, texte);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            lecture = new(EtatDeLAccord.Inconnu, null, e);
        }

        Etat = lecture.Etat;
        Texte = lecture.Texte;
        return lecture;
    }

    /// <summary>Accepte le texte montré ; <paramref name="ecartsAcceptes"/> est la case cochée.</summary>
    public async Task<AcceptationResult> AccepterAsync(TexteAAccepter texte, bool ecartsAcceptes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(texte);
        var demande = new DemandeDAcceptation(texte.Document, texte.Version, texte.Langue, texte.Empreinte,
            ecartsAcceptes, LauncherConstants.LauncherVersion);
        try
        {
            string? jeton = await _rafraichissement.GetAccessTokenAsync(ct).ConfigureAwait(false);
            if (jeton is null)
            {
                return new(IssueDeLAcceptation.SessionExpiree);
            }
            await _auth.AccepterAsync(jeton, demande, ct).ConfigureAwait(false);
            Etat = EtatDeLAccord.Accepte;
            Texte = null;
            return new(IssueDeLAcceptation.Gardee);
        }
        catch (ApiException refus)
        {
            switch (refus)
            {
                case { StatusCode: HttpStatusCode.Unauthorized }:
                    return new(IssueDeLAcceptation.SessionExpiree);
                case { Code: ContratDesAcceptations.CodeVersionPasEnVigueur or ContratDesAcceptations.CodeEmpreinteDifferente }:
                    Reinitialiser();
                    return new(IssueDeLAcceptation.TexteChange);
                case { Code: ContratDesAcceptations.CodeEcartsNonAcceptes }:
                    return new(IssueDeLAcceptation.CaseManquante);
                default:
                    return new(IssueDeLAcceptation.Refusee, refus);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new(IssueDeLAcceptation.NonEnvoyee, e);
        }
    }

    /// <summary>Oublie la lecture : la session a changé.</summary>
    public void Reinitialiser()
    {
        Etat = EtatDeLAccord.Inconnu;
        Texte = null;
    }
}
