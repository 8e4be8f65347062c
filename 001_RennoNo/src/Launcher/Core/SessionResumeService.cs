using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Auth;

using RennoNo.Services;

using Resources;

namespace Launcher.Core;

/// <summary>
/// Reprise, au démarrage, d'une session enregistrée : le jeton de rafraîchissement conservé
/// est échangé contre une nouvelle session, qui remplace le jeton conservé.
/// </summary>
public sealed class SessionResumeService
{
    private readonly AuthService authService;
    private readonly LastEmailStore magasin;
    private readonly UserSession session;

    public SessionResumeService(AuthService auth, LastEmailStore magasin, UserSession session)
    {
        authService = auth ?? throw new System.ArgumentNullException(StringTable.StringSlot924());
        this.magasin = magasin ?? throw new System.ArgumentNullException(StringTable.StoreParamName());
        this.session = session ?? throw new System.ArgumentNullException(StringTable.StringSlot1110());
    }

    /// <summary>
    /// Un refus du serveur oublie le jeton conservé ; une panne le garde pour une prochaine reprise.
    /// </summary>
    public async Task<IssueDeReprise> ResumeAsync(CancellationToken cancellationToken = default)
    {
        if (!magasin.TryReadToken(out string? jeton) || string.IsNullOrEmpty(jeton))
            return IssueDeReprise.AucuneSession;

        try
        {
            var reponse = await authService.RefreshAsync(jeton, cancellationToken).ConfigureAwait(false);
            session.StoreTokens(reponse.AccessToken, reponse.RefreshToken, reponse.ExpiresInSeconds, reponse.Email);
            magasin.TryWriteToken(reponse.RefreshToken);
            Logger.Courant.Info(StringTable.GetString4080());
            return IssueDeReprise.Ouverte;
        }
        catch (HttpRequestException erreur) when (IsPermanentHttpFailure(erreur))
        {
            Logger.Courant.Info(StringTable.GetString4081() + (int)erreur.StatusCode!.Value + StringTable.GetString4082());
            magasin.DeleteToken();
            return IssueDeReprise.Refusee;
        }
        catch (System.Exception erreur) when (!cancellationToken.IsCancellationRequested)
        {
            Logger.Courant.Warning(StringTable.GetString4083(), erreur);
            return IssueDeReprise.ServeurInjoignable;
        }
    }

    /// <summary>
    /// Un refus net, pas une panne : le refus rend une faute qu'aucune nouvelle tentative ne
    /// guérit, là où la panne, elle, se résorbe.
    /// </summary>
    public static bool IsPermanentHttpFailure(System.Exception erreur) =>
        erreur is HttpRequestException { StatusCode: HttpStatusCode c } && (int)c >= 400 && (int)c < 500
        && c != HttpStatusCode.RequestTimeout && c != HttpStatusCode.TooManyRequests;
}
