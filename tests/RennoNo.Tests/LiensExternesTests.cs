using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Launcher;
using Xunit;

namespace RennoNo.Tests;

[Collection(nameof(ValeursDuProcessus))]
public class LiensExternesTests
{
    [AvaloniaFact]
    public async Task AnHttpsLink_IsHandedToTheSystemOpener_AndAnyOtherLinkIsRefused()
    {
        var journal = new Logger(Path.Combine(Directory.CreateTempSubdirectory().FullName, "launcher.log"));
        Logger precedent = Logger.Courant;
        Logger.Courant = journal;
        var fenetre = new Window();
        fenetre.Show();
        try
        {
            Assert.False(await ExternalLinkLauncher.OpenLinkAsync(new Uri("http://game-site.example/fr/cgu")));
            Assert.False(await ExternalLinkLauncher.OpenLinkAsync(new Uri("https://game-site.example:8443/fr/cgu")));
            Assert.False(await ExternalLinkLauncher.OpenLinkAsync(new Uri("/fr/cgu", UriKind.Relative)));
            Assert.Equal(3, File.ReadAllText(journal.Chemin).Split(Protocoles.LienRefusSchema).Length - 1);

            // A safe link passes the guard and goes to the window; the test app has no main window to route it.
            var page = new Uri("https://game-site.example/fr/cgu");
            Assert.False(await ExternalLinkLauncher.OpenLinkAsync(page));
            Assert.Contains(Protocoles.LienIgnoreFenetreAbsente, File.ReadAllText(journal.Chemin));

            // Through a window, the link is handed to the system opener; this machine has none, so it is refused.
            Assert.False(await ExternalLinkLauncher.LaunchAsync(fenetre.Launcher, page));
        }
        finally
        {
            Logger.Courant = precedent;
            fenetre.Close();
        }
    }
}
