using Launcher;
using Launcher.Core;
using Microsoft.Extensions.DependencyInjection;
using RennoNo.StandIn;
using Xunit;

namespace RennoNo.Tests;

public class RapportsDePlantageTests
{
    [Fact]
    public async Task AFatalCrash_WaitsInTheLog_ThenIsSentRedacted_AndRemovedOnceAccepted()
    {
        var serveur = await StandInServer.Shared();
        var session = new UserSession();
        session.StoreTokens(serveur.Services.GetRequiredService<JetonsDAcces>()
            .Emettre(Guid.NewGuid().ToString(), "pilote@exemple.fr", "alpha"), "rafraichissement", 900);
        var journal = new Logger(Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs", "launcher.log"));
        var rapporteur = new ReportUploader(ContentReader.ForReports(), session, journal);
        string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A random marker lets the test find its own report among all the reports the shared
        // server has collected.
        string repere = Guid.NewGuid().ToString("N");

        rapporteur.Report(new InvalidOperationException($"{repere} : {profil}/jeu/reglages.ini de pilote@exemple.fr"),
            "AppDomain.UnhandledException", isTerminating: true);
        Assert.Single(journal.LirePending());

        // UploadPendingAsync returns the number of reports sent, here one, after which the log has
        // nothing pending.
        Assert.Equal(1, await rapporteur.UploadPendingAsync());
        Assert.Empty(journal.LirePending());
        string recu = Assert.Single(serveur.Services.GetRequiredService<AuditRoutes>().Rapports, r => r.Contains(repere));
        Assert.DoesNotContain(profil, recu);
        Assert.DoesNotContain("pilote@exemple.fr", recu);

        Exception? traitee = null;
        var surLInterface = new InvalidOperationException("clic");
        Assert.True(ReportUploader.TryHandle(surLInterface, e => traitee = e));
        Assert.Same(surLInterface, traitee);
        // TryHandle must return false for an OutOfMemoryException, and the handler, which throws
        // if it is run, must not surface an exception.
        Assert.False(ReportUploader.TryHandle(new OutOfMemoryException(), _ => throw new InvalidOperationException()));
    }
}
