using Auth;
using Launcher;
using Localization;
using Melvato.Shared.Juridique;
using Melvato.Shared.Juridique.Support;
using Microsoft.Extensions.DependencyInjection;
using RennoNo.Services;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using Xunit;

namespace RennoNo.Tests;

public class SupportTests
{
    [Fact]
    public async Task TheSupportForm_ProbesRefusesSendsCopiesStartsAnotherAndShowsTheWaitOfTooMany()
    {
        var serveur = await StandInServer.Shared();
        string? copie = null;
        // Clipboard copying is replaced by a delegate that stores the text, so the test can read
        // what was copied.
        var fiche = new FicheDuSupportViewModel(new AuthService(ContentReader.ForAuth()), new SupportDraft(), null, null,
            PorteDuSupport.Connexion, () => { })
        {
            CopierLeTexte = texte => { copie = texte; return Task.FromResult(true); },
        };
        var ecran = new EcranDuSupportViewModel(fiche);

        // SonderAsync runs before any input; EnSaisie being true afterwards means the form is open
        // for typing.
        await ecran.Fiche.SonderAsync();
        Assert.True(fiche.EnSaisie);

        fiche.Adresse = "joueur@exemple.fr";
        fiche.Sujet = SujetsDuSupport.Bogue;
        fiche.TexteDuMessage = "Trop court.";
        await fiche.EnvoyerCommand.ExecuteAsync(null);
        Assert.True(fiche.EnSaisie);
        Assert.True(fiche.MessageEnErreur);
        Assert.NotEmpty(fiche.ErreurDuMessage);

        string message = $"Le jeu se ferme au chargement de la carte {Guid.NewGuid():N}.";
        fiche.TexteDuMessage = message;
        // Editing the message clears its error flag.
        Assert.False(fiche.MessageEnErreur);
        await fiche.CopierMonMessageCommand.ExecuteAsync(null);
        Assert.True(fiche.MessageCopie);
        // The copied text ends with the message and a newline; what comes before it is not
        // checked.
        Assert.EndsWith(message + Environment.NewLine, copie);

        await fiche.EnvoyerCommand.ExecuteAsync(null);
        Assert.True(fiche.Recue);
        // The random Guid in the message picks this request out of everything the shared server
        // has received.
        DemandeNettoyee recue = Assert.Single(serveur.Services.GetRequiredService<SupportRoutes>().Recues.Values,
            d => d.Message == message);
        Assert.Equal("joueur@exemple.fr", recue.AdresseOuRepondre);
        Assert.Equal(SujetsDuSupport.Bogue, recue.Sujet);

        await fiche.CopierLAdresseCommand.ExecuteAsync(null);
        Assert.Equal(ContactsDeLEditeur.Support, copie);
        Assert.True(fiche.AdresseCopiee);

        // Starting another message returns to input with the text emptied and no subject chosen.
        fiche.EcrireUnAutreMessageCommand.Execute(null);
        Assert.True(fiche.EnSaisie);
        Assert.Equal(string.Empty, fiche.TexteDuMessage);
        Assert.Null(fiche.Sujet);

        // The stand-in takes EnvoisParAdresse sendings from an address in 10 minutes, then answers 429 with a
        // Retry-After of about 600 s, which must reach the fallback's text: the key with a wait, not the one without.
        for (int envoi = 1; envoi <= SupportRoutes.EnvoisParAdresse; envoi++)
        {
            // Counting the earlier send, the loop makes EnvoisParAdresse + 1 sends from this
            // address in all, so the last one goes over the limit.
            fiche.EcrireUnAutreMessageCommand.Execute(null);
            fiche.Adresse = "joueur@exemple.fr";
            fiche.Sujet = SujetsDuSupport.Bogue;
            fiche.TexteDuMessage = message;
            await fiche.EnvoyerCommand.ExecuteAsync(null);
        }
        Assert.Equal(RaisonDuRepli.TropDeMessages, fiche.Raison);
        Assert.Equal(Localizer.TranslateFormat(Loc.DemandesSupportTropDeMessages, DurationFormatter.FormatDuration(600)), fiche.TexteDuRepli);
    }
}
