using Auth;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Launcher;
using Launcher.Core;
using Localization;
using Melvato.Shared.Juridique.Acceptations;
using Microsoft.Extensions.DependencyInjection;
using RennoNo.Services;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using RennoNo.Views.Rendara;
using Xunit;

namespace RennoNo.Tests;

public class AccordDeTestTests
{
    [AvaloniaFact]
    public async Task TheTesterAgreement_IsRead_RefusesAForgedFingerprint_WaitsForTheBox_AndIsAccepted()
    {
        var serveur = await StandInServer.Shared();
        var session = new UserSession();
        // The token comes from the shared server's own JetonsDAcces, so it validates against that
        // server's per-server key. Its subject is a new Guid on each run.
        session.StoreTokens(serveur.Services.GetRequiredService<JetonsDAcces>()
            .Emettre(Guid.NewGuid().ToString(), "testeur@exemple.fr", "alpha"), "rafraichissement", 900);
        var auth = new AuthService(ContentReader.ForAuth());
        // A fresh temporary directory backs LastEmailStore, so no earlier stored address is read.
        var dossier = Directory.CreateTempSubdirectory().FullName;
        var accord = new AcceptationService(auth, new RefreshService(auth, new LastEmailStore(dossier), session));

        // The first French read must find the agreement still to accept, with a text whose
        // fingerprint the screen will send back.
        AgreementReadResult lecture = await accord.LireAsync("fr");
        Assert.Equal(EtatDeLAccord.AAccepter, lecture.Etat);
        TexteAAccepter texte = Assert.IsType<TexteAAccepter>(lecture.Texte);

        string? relu = null;
        int acceptee = 0, plusTard = 0;
        Uri? ouverte = null;
        // Ecran builds a view model wired to counters: acceptee and plusTard count the two
        // callbacks, relu catches the message shown, and OuvrirLaPage records the page and reports
        // success instead of opening it.
        AccordDeTestViewModel Ecran(TexteAAccepter montre) => new(accord, montre, () => acceptee++, () => plusTard++,
            message => { relu = message; return Task.CompletedTask; }, () => { })
        {
            OuvrirLaPage = page => { ouverte = page; return Task.FromResult(true); },
        };

        // With a forged fingerprint and the box ticked, acceptance must end in a message and never
        // reach the accept callback.
        var falsifie = Ecran(texte with { Empreinte = new string('0', 64) });
        falsifie.CaseCochee = true;
        await falsifie.AccepterCommand.ExecuteAsync(null);
        Assert.NotNull(relu);
        Assert.Equal(0, acceptee);

        var ecran = Ecran(texte);
        var fenetre = new Window { Content = new AccordDeTestView { DataContext = ecran } };
        fenetre.Show();
        // The view must hold exactly one CheckBox; the accept button is found by the command bound
        // to it.
        CheckBox caseALire = fenetre.GetVisualDescendants().OfType<CheckBox>().Single();
        Button accepter = fenetre.GetVisualDescendants().OfType<Button>().Single(b => b.Command == ecran.AccepterCommand);
        Assert.False(accepter.IsEffectivelyEnabled);
        await ecran.LireSurLeSiteCommand.ExecuteAsync(null);
        Assert.Equal(SitePages.PageUri(PageDuSite.AccordDesTesteurs, Localizer.Langue), ouverte);

        // Ticking the control itself, not the view model, must enable the button through the
        // view's binding.
        caseALire.IsChecked = true;
        Assert.True(accepter.IsEffectivelyEnabled);
        await ecran.AccepterCommand.ExecuteAsync(null);
        fenetre.Close();
        Assert.Equal(1, acceptee);
        // A fresh read from the server now reports the agreement accepted.
        Assert.Equal(EtatDeLAccord.Accepte, (await accord.LireAsync("fr")).Etat);

        Ecran(texte).PlusTardCommand.Execute(null);
        Assert.Equal(1, plusTard);
    }

    [Fact]
    public async Task AnAcceptance_WithoutTheBox_WithoutSession_OrWithoutServer_IsNotKept()
    {
        var serveur = await StandInServer.Shared();
        var session = new UserSession();
        session.StoreTokens(serveur.Services.GetRequiredService<JetonsDAcces>()
            .Emettre(Guid.NewGuid().ToString(), "testeuse@exemple.fr", "alpha"), "rafraichissement", 900);
        var auth = new AuthService(ContentReader.ForAuth());
        var magasin = new LastEmailStore(Directory.CreateTempSubdirectory().FullName);
        var accord = new AcceptationService(auth, new RefreshService(auth, magasin, session));
        // A read in English still yields the French text, which the next assertion pins.
        TexteAAccepter texte = (await accord.LireAsync("en")).Texte!;
        Assert.Equal("fr", texte.Langue);

        Assert.Equal(IssueDeLAcceptation.CaseManquante, (await accord.AccepterAsync(texte, ecartsAcceptes: false)).Issue);
        Assert.Equal(IssueDeLAcceptation.TexteChange, (await accord.AccepterAsync(texte with { Version = "0.9" }, true)).Issue);
        // Neither refusal changes the service's state from Inconnu.
        Assert.Equal(EtatDeLAccord.Inconnu, accord.Etat);

        // An empty UserSession has no token to send, so acceptance ends as SessionExpiree.
        var sansSession = new AcceptationService(auth, new RefreshService(auth, magasin, new UserSession()));
        Assert.Equal(IssueDeLAcceptation.SessionExpiree, (await sansSession.AccepterAsync(texte, true)).Issue);

        var horsLigne = new AuthService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") });
        var sansServeur = new AcceptationService(horsLigne, new RefreshService(horsLigne, magasin, session));
        AcceptationResult nonEnvoyee = await sansServeur.AccepterAsync(texte, true);
        Assert.Equal(IssueDeLAcceptation.NonEnvoyee, nonEnvoyee.Issue);
        Assert.NotNull(nonEnvoyee.Echec);
        Assert.Equal(EtatDeLAccord.Inconnu, (await sansServeur.LireAsync("fr")).Etat);
    }
}
