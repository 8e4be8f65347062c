using Auth;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Launcher;
using Launcher.Core;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using Xunit;

namespace RennoNo.Tests;

public class TextesAAccepterTests
{
    [AvaloniaFact]
    public async Task AtFirstStart_TheTextsToAcceptBlockTheWay_AndQuitEndsTheProgram()
    {
        await StandInServer.Shared();
        string dossier = Directory.CreateTempSubdirectory().FullName;
        FileStore2 cles = new(ContentReader.ForFileStore());
        GameInstaller installation = new(ContentReader.ForInstaller(), cles, Path.Combine(dossier, "donnees"));
        LauncherUpdater demarrage = new(installation,
            new UpdateService(ContentReader.ForLauncher(), cles, KeyRing.EnTransition) { DossierDuLauncher = dossier }, () => true);
        UserSession session = new();
        // The store's fallback language is a hidden string (empty): the catalog's text is posed in it (README).
        LegalDocument texte = LegalTextCatalog.Courants[0] with { Langue = Resources.StringTable.StringSlot819() };
        LauncherContext contexte = new(new AuthService(ContentReader.ForAuth()), new LastEmailStore(dossier), session,
            installation, demarrage, new CatalogClient(ContentReader.ForCatalog()), new ReportUploader(ContentReader.ForReports(), session),
            new LanguageFile(dossier), new AcceptanceStore(dossier, [texte]));
        int quitte = 0;
        var modele = new MainWindowViewModel(contexte) { Quitter = () => quitte++ };

        for (int i = 0; i < 100 && modele.ContentVm is not TextesAAccepterViewModel; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        var textes = Assert.IsType<TextesAAccepterViewModel>(modele.ContentVm);
        Assert.False(textes.NouvelleVersion);
        Assert.Equal(texte.Id, Assert.Single(textes.Textes).Id);
        Assert.True(textes.Affiche.Nouveau);

        textes.QuitterCommand.Execute(null);
        textes.QuitterCommand.Execute(null);
        Assert.Equal(1, quitte);
    }
}
