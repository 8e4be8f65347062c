/*
 * Builds the main window view model on a new context and polls until it shows the texts to accept.
 * It checks for a single current text marked new with no new version, then runs Quit twice and
 * expects a single quit.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Launcher;
using Launcher.Core;
using RennoNo.ViewModels;
using Xunit;

namespace RennoNo.Tests;

public class TextesAAccepterTests
{
    [AvaloniaFact]
    public async Task AtFirstStart_TheTextsToAcceptBlockTheWay_AndQuitEndsTheProgram()
    {
        (LauncherContext contexte, _) = await MainWindowTests.Contexte();
        int quitte = 0;
        var modele = new MainWindowViewModel(contexte) { Quitter = () => quitte++ };

        // Polls at most 100 times, 20 ms apart and running UI jobs each time, so about two seconds
        // pass before the type assertion fails.
        for (int i = 0; i < 100 && modele.ContentVm is not TextesAAccepterViewModel; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        var textes = Assert.IsType<TextesAAccepterViewModel>(modele.ContentVm);
        Assert.False(textes.NouvelleVersion);
        Assert.Equal(LegalTextCatalog.Courants[0].Id, Assert.Single(textes.Textes).Id);
        Assert.True(textes.Affiche.Nouveau);

        textes.QuitterCommand.Execute(null);
        // The second Quit must not call Quitter again.
        textes.QuitterCommand.Execute(null);
        Assert.Equal(1, quitte);
    }
}
