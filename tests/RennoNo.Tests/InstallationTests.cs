/*
 * Tests install-side services, each test with its own temporary folder that Dispose deletes. The
 * signature-envelope check runs against a handler that counts requests, to show which envelopes
 * are refused without any network call. Cleanup of a game root's working folder is checked
 * together with the free-space check, and the game monitor is driven by a fake clock.
 */
using System.Net;
using Auth;
using Launcher;
using Launcher.Core;
using Microsoft.Extensions.Time.Testing;
using RennoNo.Services;
using Xunit;

namespace RennoNo.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets a fresh folder and Dispose removes
/// it.
/// </summary>
public sealed class InstallationTests : IDisposable
{
    private readonly string _dossier = Directory.CreateTempSubdirectory("rennono-installation-").FullName;

    public void Dispose() => Directory.Delete(_dossier, true);

    /// <summary>Answers every request with one status, and counts them.</summary>
    private sealed class Repondeur(HttpStatusCode statut) : HttpMessageHandler
    {
        /// <summary>
        /// A public field, so that Interlocked can increment it by reference if requests come in
        /// concurrently.
        /// </summary>
        public int Appels;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Appels);
            return Task.FromResult(new HttpResponseMessage(statut));
        }
    }

    /// <summary>
    /// Malformed JSON, an empty signature list and a non-RSA algorithm (HS256) are all refused
    /// before the key set is fetched, so the count stays 0. Only the RS256 entry triggers a fetch;
    /// the handler's 404 then surfaces as WrappedErrorException after exactly one request.
    /// </summary>
    [Fact]
    public async Task EnvelopeCheck_RefusesMalformedOrUnsignedEnvelopesOffline_AndWrapsAKeySetFailure()
    {
        var reseau = new Repondeur(HttpStatusCode.NotFound);
        // The handler answers every request itself, so the loopback address is never actually
        // reached.
        using var verificateur = new JwksSignatureVerifier(new HttpClient(reseau) { BaseAddress = new Uri("http://127.0.0.1/") });
        var manifeste = "{\"version\":\"1.0\"}"u8.ToArray();

        Assert.False(await verificateur.VerifyEnvelopeAsync(manifeste, "pas du JSON"));
        Assert.False(await verificateur.VerifyEnvelopeAsync(manifeste, """{"signatures":[]}"""));
        Assert.False(await verificateur.VerifyEnvelopeAsync(manifeste, """{"signatures":[{"kid":"k1","alg":"HS256","sig":"AAAA"}]}"""));
        Assert.Equal(0, reseau.Appels);

        await Assert.ThrowsAsync<WrappedErrorException>(() =>
            verificateur.VerifyEnvelopeAsync(manifeste, """{"signatures":[{"kid":"k1","alg":"RS256","sig":"AAAA"}]}"""));
        Assert.Equal(1, reseau.Appels);
    }

    /// <summary>
    /// Effacer accepts only the root's own working-folder name. It refuses any link found inside
    /// that folder before removing anything, and it never follows a link into a neighbouring
    /// folder.
    /// </summary>
    [Fact]
    public void Cleanup_ErasesOnlyTheRootsWorkingFolder_RefusesOtherNamesAndLinks_AndSpaceIsRequired()
    {
        var racine = new GameRoot(_dossier, SorteDeRacine.ParDefaut);
        // The only name Effacer accepts for this root.
        var nom = Path.GetFileName(racine.Ancienne);
        Directory.CreateDirectory(Path.Combine(racine.Ancienne, "sous"));
        File.WriteAllText(Path.Combine(racine.Ancienne, "sous", "a.bin"), "a");
        var voisin = Path.Combine(_dossier, "voisin");
        Directory.CreateDirectory(voisin);
        File.WriteAllText(Path.Combine(voisin, "garde.txt"), "garde");

        var etranger = CleanupService.Effacer(racine, "voisin", () => { }, FileRemover.DuPoste);
        Assert.Equal((IssueDEffacement.Refuse, RaisonDuRefusDEffacement.NomInterdit), (etranger.Issue, etranger.Raison));

        var lien = Path.Combine(racine.Ancienne, "lien");
        // A link to the neighbour: if deletion followed it, garde.txt would be lost.
        Directory.CreateSymbolicLink(lien, voisin);
        var refus = CleanupService.Effacer(racine, nom, () => { }, FileRemover.DuPoste);
        Assert.Equal((IssueDEffacement.Refuse, RaisonDuRefusDEffacement.LienDedans, lien), (refus.Issue, refus.Raison, refus.Chemin));
        // The refusal leaves the working folder's own files in place.
        Assert.True(File.Exists(Path.Combine(racine.Ancienne, "sous", "a.bin")));

        Directory.Delete(lien);
        Assert.True(CleanupService.Effacer(racine, nom, () => { }, FileRemover.DuPoste).EstEfface);
        Assert.False(Directory.Exists(racine.Ancienne));
        Assert.True(File.Exists(Path.Combine(voisin, "garde.txt")));

        // With 2000 needed and a probe reporting 1000 free, the check throws a Place refusal that
        // carries three arguments.
        var place = Assert.Throws<RefusalException>(() => DiskSpaceProbe.ExigerEspaceLibre(_dossier, 2000, _ => 1000));
        Assert.Equal(MotifDeRefus.Place, place.Refus.Motif);
        Assert.Equal(3, place.Refus.Arguments.Count);
        // A probe that returns -1 does not make the check throw.
        DiskSpaceProbe.ExigerEspaceLibre(_dossier, 2000, _ => -1);
    }

    /// <summary>
    /// The predicate stands in for whether the game is open. Each advance of PollInterval triggers
    /// one poll; while the predicate holds the game stays running, and the first poll that finds it
    /// false clears IsRunning and raises Change.
    /// </summary>
    [Fact]
    public async Task GameMonitor_ReportsTheGameRunning_UntilThePollFindsItClosed()
    {
        var horloge = new FakeTimeProvider();
        var ouvert = true;
        var suivi = new GameMonitor(_ => ouvert, horloge, null);
        var ferme = new TaskCompletionSource();
        suivi.Change += (_, _) => { if (!suivi.IsRunning) ferme.TrySetResult(); };

        suivi.Launch(Path.Combine(_dossier, "jeu"));
        Assert.True(suivi.IsRunning);
        horloge.Advance(GameMonitor.PollInterval);
        // Gives the poll, which may complete on another thread, time to run before checking that
        // nothing changed.
        await Task.Delay(50);
        Assert.True(suivi.IsRunning);

        ouvert = false;
        horloge.Advance(GameMonitor.PollInterval);
        // The five-second limit turns a missed Change into a timeout instead of a hung test.
        await ferme.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(suivi.IsRunning);
    }
}
