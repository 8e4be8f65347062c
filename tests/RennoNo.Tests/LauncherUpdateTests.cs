/*
 * Tests the launcher's self-update against the shared server set up by StandInServer.Shared, using
 * a key ring built from a freshly generated RSA key that KeyRing reads as unreadable. At start, a
 * newer published launcher is refused with a hash mismatch and only the running executable is
 * left. On boot, the window model shows and clears the previous failure note, then goes on to the
 * texts to accept. With auto-update off, nothing is fetched. ExecutableReplacer is walked through
 * each of its outcomes with injected steps.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Auth;
using Avalonia.Headless.XUnit;
using Launcher;
using Launcher.Core;
using Microsoft.Extensions.DependencyInjection;
using RennoNo.Services;
using RennoNo.StandIn;
using RennoNo.ViewModels;
using Xunit;

namespace RennoNo.Tests;

public sealed class LauncherUpdateTests : IDisposable
{
    /// <summary>
    /// The per-test folder also serves as the launcher folder that UpdateService works in.
    /// </summary>
    private readonly string dossier = Directory.CreateTempSubdirectory("rennono-maj-").FullName;

    public void Dispose() => Directory.Delete(dossier, recursive: true);

    private string LauncherEnPlace(byte[] octets)
    {
        // The copy in the per-test folder takes the running process's file name.
        string executable = Path.Combine(dossier, Path.GetFileName(Environment.ProcessPath!));
        File.WriteAllBytes(executable, octets);
        return executable;
    }

    private static KeyRing TrousseauDuTest()
    {
        // The test's own key set, in the JWKS form the servers publish: KeyRing's parsing reads it as unreadable.
        using var cle = RSA.Create(2048);
        // Only the public modulus and exponent are exported, base64url-encoded; the private key is
        // thrown away when the using block ends.
        RSAParameters publique = cle.ExportParameters(false);
        return KeyRing.ParseJson(JsonSerializer.SerializeToUtf8Bytes(new
        {
            keys = new[] { new { kty = "RSA", use = "sig", n = KeyRing.ToBase64Url(publique.Modulus), e = KeyRing.ToBase64Url(publique.Exponent) } }
        }));
    }

    /// <summary>
    /// One signature verifier is shared by the update service and the installer. desactivee is the
    /// switch that turns automatic update off, as the auto-update test shows by passing a delegate
    /// that returns true.
    /// </summary>
    private async Task<LauncherUpdater> AuDemarrageAsync(KeyRing trousseau, Func<bool>? desactivee = null)
    {
        await StandInServer.Shared();
        var cles = new JwksSignatureVerifier(ContentReader.ForKeySet());
        var service = new UpdateService(ContentReader.ForLauncher(), cles, trousseau) { DossierDuLauncher = dossier };
        return new LauncherUpdater(new GameInstaller(ContentReader.ForInstaller(), cles, Path.Combine(dossier, "donnees")), service, desactivee);
    }

    [Fact]
    public async Task AtStart_WithAnUnreadableRing_ANewerLauncherIsRefused_AndNothingIsDownloadedBesideTheRunningOne()
    {
        var serveur = await StandInServer.Shared();
        var publication = serveur.Services.GetRequiredService<LauncherPublication>();
        publication.Version = "9.9.9";
        publication.Executable = "RennoNo 9.9.9"u8.ToArray();
        string executable = LauncherEnPlace("RennoNo en place"u8.ToArray());
        KeyRing trousseau = TrousseauDuTest();
        LauncherUpdater demarrage = await AuDemarrageAsync(trousseau);

        // NettoyageEnCours is awaited so that cleanup has finished before the folder is listed.
        Launcher.Core.UpdateResult bilan = await demarrage.UpdateAsync(null);
        await demarrage.NettoyageEnCours;

        // The ring is unreadable, so no error is raised; instead the 9.9.9 manifest is reported
        // with ShaMismatch, the executable keeps its bytes, and it is the only file in the folder.
        Assert.Equal(EtatDesCles.Illisible, trousseau.Etat);
        Assert.Null(bilan.ErreurDeMiseAJour);
        Assert.Equal(UpdateStatus.ShaMismatch, bilan.MiseAJour?.Status);
        Assert.Equal("9.9.9", bilan.MiseAJour?.Manifest?.Version);
        Assert.Equal("RennoNo en place"u8.ToArray(), File.ReadAllBytes(executable));
        Assert.Equal([executable], Directory.GetFiles(dossier));
    }

    [AvaloniaFact]
    public async Task Boot_RunsTheUpdateFirst_AndWithTheUpdateRefusedTheLauncherStaysAndGoesOn()
    {
        var serveur = await StandInServer.Shared();
        var publication = serveur.Services.GetRequiredService<LauncherPublication>();
        publication.Version = "9.9.9";
        publication.Executable = "RennoNo 9.9.9"u8.ToArray();
        string executable = LauncherEnPlace("RennoNo en place"u8.ToArray());
        // A note left by an earlier failed update: boot must show its text as BootWarning and
        // delete the file.
        string note = Path.Combine(dossier, UpdateService.FailureNoteName);
        File.WriteAllText(note, "échec précédent");
        LauncherUpdater demarrage = await AuDemarrageAsync(TrousseauDuTest());
        var session = new UserSession();
        // The store's fallback language is a hidden (empty) string: the text to accept is given in it.
        var contexte = new LauncherContext(new AuthService(ContentReader.ForAuth()), new LastEmailStore(dossier), session,
            new GameInstaller(ContentReader.ForInstaller(), new JwksSignatureVerifier(ContentReader.ForKeySet()), Path.Combine(dossier, "donnees")),
            demarrage, new CatalogClient(ContentReader.ForCatalog()), new ReportUploader(ContentReader.ForReports(), session),
            new LanguageFile(dossier), new AcceptanceStore(Path.Combine(dossier, "textes"),
                [LegalTextCatalog.Courants[0] with { Langue = Resources.StringTable.StringSlot819() }]));

        var fenetre = new MainWindowViewModel(contexte);
        // Polls up to 400 times 10 ms, about four seconds, for the model to set its first screen.
        for (int i = 0; i < 400 && fenetre.ContentVm is null; i++) await Task.Delay(10);

        Assert.Equal("échec précédent", fenetre.BootWarning);
        Assert.False(File.Exists(note));
        // With no acceptance recorded yet in the fresh textes folder, the first screen is the
        // texts to accept, and the launcher in place is untouched.
        Assert.IsType<TextesAAccepterViewModel>(fenetre.ContentVm);
        Assert.Equal("RennoNo en place"u8.ToArray(), File.ReadAllBytes(executable));
    }

    [Fact]
    public async Task AtStart_WithAutoUpdateOff_NothingIsFetchedOrApplied()
    {
        string executable = LauncherEnPlace("RennoNo en place"u8.ToArray());
        LauncherUpdater demarrage = await AuDemarrageAsync(TrousseauDuTest(), () => true);

        Launcher.Core.UpdateResult bilan = await demarrage.UpdateAsync(null);

        // All three parts of the result are null: nothing was fetched, applied or failed.
        Assert.Equal(new Launcher.Core.UpdateResult(null, null, null), bilan);
        Assert.Equal("RennoNo en place"u8.ToArray(), File.ReadAllBytes(executable));
    }

    /// <summary>
    /// A process result fixed in advance; it shows a window exactly when it has not exited.
    /// </summary>
    private sealed class Processus(bool sortie, int code) : IProcessExit
    {
        public bool EstSortie => sortie;
        public int CodeDeSortie => code;
        public bool MontreUneFenetre => !sortie;
        public void Dispose() { }
    }

    /// <summary>
    /// Runs ExecutableReplacer through each outcome while recording its injected steps, to show
    /// which ones run and in what order.
    /// </summary>
    [Fact]
    public async Task TheReplacer_RefusesAWrongHash_AndTakesItsPlaceBackWhenTheNewLauncherFailsOrStarts()
    {
        byte[] octets = "RennoNo 9.9.9"u8.ToArray();
        string executable = LauncherEnPlace(octets);
        // The uppercase hex SHA-256 of the bytes, 64 characters long like the wrong hash used
        // first.
        string empreinte = Convert.ToHexString(SHA256.HashData(octets));
        var journal = new List<string>();
        // Each step is recorded in journal. Tentatives = 1 and a 1 ms observation interval keep
        // the locked-file case and the watch on the new process short.
        ExecutableReplacer Remplacant(string attendue, IProcessExit? processus) => new(executable, attendue)
        {
            LibererLaPlace = () => journal.Add("libere"),
            ReprendreLaPlace = () => journal.Add("reprise"),
            Lancer = info => { journal.Add("lance " + Path.GetFileName(info.FileName)); return processus; },
            Tentatives = 1,
            IntervalleDObservation = TimeSpan.FromMilliseconds(1)
        };

        // A hash that does not match is refused before any step runs, so the journal stays empty.
        Assert.Equal(IssueDuRemplacement.EmpreinteFausse, await Remplacant(new string('0', 64), new Processus(false, 0)).ReplaceAsync());
        Assert.Empty(journal);

        // A new launcher that stays locked for every try is never read, so never taken as the right one.
        using (new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // FileShare.None stops the replacer from reading the file on its single try, so it is
            // treated as a wrong hash and no step runs.
            Assert.Equal(IssueDuRemplacement.EmpreinteFausse, await Remplacant(empreinte, new Processus(false, 0)).ReplaceAsync());
        }
        Assert.Empty(journal);

        // The new process exits with code 1: the place is freed, the new launcher started, then
        // the place taken back.
        Assert.Equal(IssueDuRemplacement.NouvelleVersionArretee, await Remplacant(empreinte, new Processus(true, 1)).ReplaceAsync());
        Assert.Equal(["libere", "lance " + Path.GetFileName(executable), "reprise"], journal);

        journal.Clear();
        // Lancer returning null means the start was refused; the last step is still the take-back.
        Assert.Equal(IssueDuRemplacement.LancementRefuse, await Remplacant(empreinte, null).ReplaceAsync());
        Assert.Equal("reprise", journal[^1]);

        journal.Clear();
        // A process that keeps running with a window counts as launched: no take-back, and the
        // file keeps the new bytes.
        Assert.Equal(IssueDuRemplacement.NouvelleVersionLancee, await Remplacant(empreinte, new Processus(false, 0)).ReplaceAsync());
        Assert.DoesNotContain("reprise", journal);
        Assert.Equal(octets, File.ReadAllBytes(executable));
    }
}
