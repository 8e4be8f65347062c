using System.Collections.Concurrent;
using Auth;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Buffers;
using Launcher.Core;
using Localization;
using RennoNo.Musique;
using RennoNo.Sons;
using Stubs.Audio;
using Xunit;

namespace RennoNo.Tests;

[Collection(nameof(ValeursDuProcessus))]
public class AudioTests
{
    /// <summary>
    /// The first value, 0.5, is the volume the music tests expect: A at 0.8 reads as 0.4 and B at
    /// -0.6 as -0.3. The short fades keep a crossfade within a few thousand samples.
    /// </summary>
    private static readonly FadeSettings Courts = new(0.5f, TimeSpan.Zero, TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20));

    private static readonly TrackRef A = new("a.wav", "A");
    private static readonly TrackRef B = new("b.wav", "B");

    [Fact]
    public void MusicPlaysATrack_CrossfadesToTheNext_FollowsVolume_AndCutsThenResumes()
    {
        // Each track has 9600 stereo frames (0.2 s at 48 kHz) of one constant, so each track's
        // level can be told apart in the output.
        var pistes = new Dictionary<TrackRef, byte[]> { [A] = Wav(Constant(0.8f, 9600)), [B] = Wav(Constant(-0.6f, 9600)) };
        var sortie = new SortieAudioDeSubstitution(morceau => Lecteur(pistes[morceau]));
        var ui = new FilDeLInterface();
        using var musique = new Launcher.Core.MusicPlayer(new[] { A, B }, null, sortie, ui.Poster, Courts);

        musique.Open();
        var session = sortie.Sessions.Single();
        // Attendre pumps the player's posted actions until B's scaled level first appears.
        ui.Attendre(() => Array.FindIndex(session.Lus, x => Proche(x, -0.3f)) >= 0);

        // A at volume 0.5, then a falling blend, then B at volume 0.5.
        float[] lus = session.Lus;
        int debutDeB = Array.FindIndex(lus, x => Proche(x, -0.3f));
        // finDeA is the last sample at A's full level before B starts; the blend lies strictly
        // between the two.
        int finDeA = Array.FindLastIndex(lus, debutDeB, x => Proche(x, 0.4f));
        Assert.True(Proche(lus[0], 0.4f));
        Assert.True(debutDeB - finDeA > 1000, $"fondu de {debutDeB - finDeA} échantillons");
        for (int i = finDeA + 2; i < debutDeB; i++)
        {
            // Comparing with i - 2 checks each channel separately: left and right samples
            // interleave, and each must fall without ever leaving the open range (-0.3, 0.4).
            Assert.True(lus[i] <= lus[i - 2] && lus[i] > -0.3f && lus[i] < 0.4f);
        }

        musique.SetWindowHidden(true);
        ui.Attendre(() => !session.EnLecture);
        // Hiding the window must stop the session, with the last sample read at exact silence.
        Assert.Equal(0f, session.Lus[^1]);
        int avant = session.NombreLus;

        musique.SetWindowHidden(false);
        // 4800 more samples is 2400 stereo frames, 50 ms; some of them must be non-zero once the
        // window shows again.
        ui.Attendre(() => session.NombreLus > avant + 4800);
        Assert.Contains(session.Lus.Skip(avant), x => x != 0f);
        Assert.True(musique.Allumee);
    }

    /// <summary>
    /// The preference file's name and its two words are hidden strings that read as "" (README "Hidden strings"):
    /// the file is not written, so only the state flip is shown.
    /// </summary>
    [Fact]
    public void MusicToggle_FlipsTheMusicOnAndOff()
    {
        string dossier = Directory.CreateTempSubdirectory().FullName;
        var sortie = new SortieAudioDeSubstitution(_ => Lecteur(Wav(Constant(0.5f, 48000))));
        var ui = new FilDeLInterface();
        using var musique = new Launcher.Core.MusicPlayer(new[] { A }, new PreferenceStore(dossier), sortie, ui.Poster, Courts);
        musique.Open();
        bool auDepart = musique.Allumee;

        // Two Sync calls must flip the state and then restore it, whatever the starting state was.
        musique.Sync();
        Assert.NotEqual(auDepart, musique.Allumee);
        musique.Sync();
        Assert.Equal(auDepart, musique.Allumee);
    }

    [AvaloniaFact]
    public void AClickOnAButton_PlaysTheClickThroughTheSoundPlayer()
    {
        var sortie = new SortieAudioDeSubstitution();
        var horloge = new Horloge();
        // The player always allows sound, runs posted actions inline and reads the manual clock,
        // which is moved 1.5 s after Prepare before the click.
        using var sons = new SoundPlayer(sortie, () => true, action => action(), horloge);
        ControlFlags.Initialize(() => sons);
        sons.Prepare();
        horloge.Avancer(TimeSpan.FromSeconds(1.5));

        try
        {
            // A click on a bare Button must reach the sound player through ControlFlags. The
            // finally block puts back a provider that returns null, so later tests never get this
            // player.
            new Button().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        finally
        {
            ControlFlags.Initialize(() => null);
        }

        Assert.Equal(1, sons.SonsPartis);
        var session = sortie.Sessions.Single();
        float[] clic = SoundGenerator.BuildClick();
        // The output may pull a silent block before the voice starts; the click then comes whole, from a block start.
        int debut = 0;
        new FilDeLInterface().Attendre(() =>
        {
            int premier = Array.FindIndex(session.Lus, x => x != 0f);
            // The first non-zero sample is rounded down to a 960-sample block start: 1000 gives
            // 960. While nothing is heard, premier is -1 and -1 / 960 truncates to 0, so the
            // condition stays false.
            debut = premier / 960 * 960;
            return premier >= 0 && session.NombreLus >= debut + clic.Length;
        });
        Assert.Equal(clic, session.Lus.Skip(debut).Take(clic.Length));
    }

    [Fact]
    public void AnOutputThatFailsToOpen_SilencesTheSoundPlayerForGood_AndIsReportedOnce()
    {
        var horloge = new Horloge();
        int pannes = 0;
        // SortieEnPanne throws on every Connect, and pannes counts each failure report.
        using var sons = new SoundPlayer(new SortieEnPanne(), () => true, action => action(), horloge, () => pannes++);
        sons.Prepare();
        horloge.Avancer(TimeSpan.FromSeconds(2));

        Assert.False(sons.Play(SonDuLauncher.Clic, new object()));
        horloge.Avancer(TimeSpan.FromSeconds(1));
        // A second try a second later must still be refused, with the failure reported only once.
        Assert.False(sons.Play(SonDuLauncher.Clic, new object()));
        Assert.True(sons.EnPanne);
        Assert.Equal(1, pannes);
        Assert.Equal(0, sons.SonsPartis);
    }

    [Fact]
    public void AFifthVoice_KeepsFourPlaying_AndFadesTheOldestOut()
    {
        var mixeur = new VoiceMixer();
        for (int i = 0; i < 5; i++)
        {
            mixeur.Play(Constant(0.1f, 1000));
        }

        // Five voices of 1000 frames at 0.1 are started, but only four count as playing.
        Assert.Equal(4, mixeur.VoixEnCours);
        var tampon = new float[2 * 300];
        mixeur.ReadSamples(tampon, 0, tampon.Length);
        // The first sample is four full voices plus the oldest at gain 240/241; by the last of 300
        // frames only the four remain, 0.4.
        Assert.Equal(0.4f + 0.1f * 240 / 241, tampon[0], 5);
        Assert.Equal(0.4f, tampon[^1], 5);
    }

    [Fact]
    public void SoundThrottle_WaitsAfterStart_KeepsTheClickFloor_AndSpacesHovers()
    {
        var filtre = new SoundThrottle();
        object bouton = new(), autre = new();
        // Before SetStartTime a click is refused, and it is still refused 0.5 s after the start
        // time; at 1.0 s it passes.
        Assert.False(filtre.ShouldPlay(SonDuLauncher.Clic, bouton, 5.0));
        filtre.SetStartTime(10.0);
        Assert.False(filtre.ShouldPlay(SonDuLauncher.Clic, bouton, 10.5));

        Assert.True(filtre.ShouldPlay(SonDuLauncher.Clic, bouton, 11.0));
        // Clicks 0.05 s apart are refused and 0.07 s apart pass, so the click floor lies between
        // the two.
        Assert.False(filtre.ShouldPlay(SonDuLauncher.Clic, bouton, 11.05));
        Assert.True(filtre.ShouldPlay(SonDuLauncher.Clic, bouton, 11.07));

        Assert.True(filtre.ShouldPlay(SonDuLauncher.Survol, bouton, 11.08));
        // A hover on another button 0.07 s later is refused; at 0.22 s the other button passes
        // while the same button is still refused.
        Assert.False(filtre.ShouldPlay(SonDuLauncher.Survol, autre, 11.15));
        Assert.False(filtre.ShouldPlay(SonDuLauncher.Survol, bouton, 11.3));
        Assert.True(filtre.ShouldPlay(SonDuLauncher.Survol, autre, 11.3));
    }

    [Fact]
    public void MusicPolicy_GameMuteFadesOff_AndTheToggleTurnsMusicBackOn()
    {
        var jouable = new MusicSessionState(Presente: true, Indisponible: false, Ouverte: true, PreferenceActive: true,
            EteinteParLeJeu: false, FenetreEnRetrait: false);
        Assert.Equal(CeQueFaitLaMusique.Jouer, MusicPolicy.DecideMusicAction(jouable));
        Assert.Equal(CeQueFaitLaMusique.SeTaire, MusicPolicy.DecideMusicAction(jouable with { FenetreEnRetrait = true }));

        var parLeJeu = jouable with { EteinteParLeJeu = true };
        Assert.Equal(CeQueFaitLaMusique.SEteindre, MusicPolicy.DecideMusicAction(parLeJeu));
        // Toggling while the game muted the music clears that mute and leaves the preference on;
        // toggling playable music turns the preference off.
        Assert.Equal(jouable, MusicPolicy.ToggleMusicPreference(parLeJeu));
        Assert.Equal(jouable with { PreferenceActive = false }, MusicPolicy.ToggleMusicPreference(jouable));

        var sansSon = jouable with { Indisponible = true };
        Assert.Equal(CeQueFaitLaMusique.Rien, MusicPolicy.DecideMusicAction(sansSon));
        // With no audio available the policy does nothing, and the toggle returns the very same
        // state.
        Assert.Same(sansSon, MusicPolicy.ToggleMusicPreference(sansSon));
    }

    [Fact]
    public void TheMixerDropsATrackThatFails_PlaysTheNext_AndReportsWhenNoneIsLeft()
    {
        var evenements = new List<MusicEvent>();
        // A throws on opening and B gives 4800 frames at 0.8. The first 960 samples must all be B
        // at 0.4, with a MorceauEcarte event for A.
        var mixeur = new Buffers.MusicPlayer(new TrackQueue(new[] { A, B }),
            morceau => morceau == A ? throw new InvalidDataException() : Lecteur(Wav(Constant(0.8f, 4800))), Courts, evenements.Add);
        var tampon = new float[960];
        mixeur.ReadSamples(tampon, 0, tampon.Length);
        Assert.All(tampon, x => Assert.True(Proche(x, 0.4f)));
        Assert.Contains(evenements, e => e.Genre == GenreDEvenementDeLaMusique.MorceauEcarte && e.Morceau == A);

        var vide = new List<MusicEvent>();
        var sansMorceau = new Buffers.MusicPlayer(new TrackQueue(new[] { A }), _ => throw new IOException(), Courts, vide.Add);
        // With its only track failing, ReadSamples still fills the whole buffer with silence and
        // reports MorceauEcarte, then Epuisee, in that order.
        Assert.Equal(tampon.Length, sansMorceau.ReadSamples(tampon, 0, tampon.Length));
        Assert.All(tampon, x => Assert.Equal(0f, x));
        Assert.Equal(new[] { GenreDEvenementDeLaMusique.MorceauEcarte, GenreDEvenementDeLaMusique.Epuisee }, vide.Select(e => e.Genre));
    }

    [Fact]
    public void WavDecoder_ReadsSignedSamples_AndRefusesAnInconsistentBlock()
    {
        // 16-bit mono -16384 and 24-bit mono -4194304 both read as -0.5; 8-bit 64 reads as -0.5.
        Assert.Equal(-0.5f, WavDecoder.Decode(WavPcm(16, 1, 0x00, 0xC0), out _)!.Echantillons[0]);
        Assert.Equal(-0.5f, WavDecoder.Decode(WavPcm(24, 1, 0x00, 0x00, 0xC0), out _)!.Echantillons[0]);
        Assert.Equal(-0.5f, WavDecoder.Decode(WavPcm(8, 1, 64), out _)!.Echantillons[0]);

        byte[] faux = WavPcm(16, 2, 0, 0, 0, 0);
        // Byte 32 is the low byte of the block-align field. 16-bit stereo needs 4, so setting 2
        // makes the header inconsistent, and Decode must return null with a reason.
        faux[32] = 2;
        Assert.Null(WavDecoder.Decode(faux, out string? motif));
        Assert.NotNull(motif);
    }

    /// <summary>
    /// The tolerance of 1e-5 allows for float rounding in the volume scaling.
    /// </summary>
    private static bool Proche(float x, float attendu) => Math.Abs(x - attendu) < 1e-5f;

    /// <summary><paramref name="trames"/> trames stéréo d'une même valeur.</summary>
    private static float[] Constant(float valeur, int trames) => Enumerable.Repeat(valeur, trames * 2).ToArray();

    /// <summary>Un WAV IEEE float 32 bits, 48 kHz stéréo.</summary>
    private static byte[] Wav(float[] stereo)
    {
        byte[] donnees = new byte[stereo.Length * 4];
        // The floats are copied raw, four bytes each, in machine byte order, which the decoder
        // reads back as IEEE float samples.
        Buffer.BlockCopy(stereo, 0, donnees, 0, donnees.Length);
        return Riff(WavDecoder.FormatIeeeFloat, 2, 32, donnees);
    }

    private static byte[] WavPcm(int bits, int canaux, params byte[] donnees) => Riff(WavDecoder.FormatPcm, canaux, bits, donnees);

    private static byte[] Riff(int format, int canaux, int bits, byte[] donnees)
    {
        using var flux = new MemoryStream();
        using var w = new BinaryWriter(flux);
        // The header is 44 bytes, so the RIFF size field is 36 plus the data length.
        w.Write("RIFF"u8); w.Write(36 + donnees.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)format); w.Write((short)canaux); w.Write(48000);
        // Byte rate and block align follow from channels and bits: 16-bit stereo gives 192000 and
        // 4.
        w.Write(48000 * canaux * bits / 8); w.Write((short)(canaux * bits / 8)); w.Write((short)bits);
        w.Write("data"u8); w.Write(donnees.Length); w.Write(donnees);
        return flux.ToArray();
    }

    /// <summary>Un lecteur de morceau sur les échantillons d'un WAV passé par <see cref="WavDecoder"/>.</summary>
    private static IAudioReader Lecteur(byte[] wav) => new LecteurDeTest(WavDecoder.Decode(wav, out _)!.Echantillons);

    private sealed class LecteurDeTest(float[] echantillons) : IAudioReader
    {
        private int position;

        public int ReadSamples(float[] tampon, int decalage, int nombre)
        {
            // Near the end a read returns fewer samples than asked, and 0 once the samples are
            // used up.
            int n = Math.Min(nombre, echantillons.Length - position);
            Array.Copy(echantillons, position, tampon, decalage, n);
            position += n;
            return n;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Le fil de l'interface du test : les actions postées s'y font quand le test attend.</summary>
    private sealed class FilDeLInterface
    {
        private readonly ConcurrentQueue<Action> actions = new();

        public void Poster(Action action) => actions.Enqueue(action);

        /// <summary>
        /// Posted actions run first, then the condition is checked. After 10 s without success the
        /// assertion fails the test.
        /// </summary>
        public void Attendre(Func<bool> condition)
        {
            var limite = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                while (actions.TryDequeue(out var action))
                {
                    action();
                }

                if (condition())
                {
                    return;
                }

                Assert.True(DateTime.UtcNow < limite, "délai dépassé");
                Thread.Sleep(5);
            }
        }
    }

    private sealed class SortieEnPanne : ISessionSource
    {
        public IPlaybackSession Connect() => throw new InvalidOperationException("no device");
    }

    private sealed class Horloge : TimeProvider
    {
        private long maintenant;

        /// <summary>
        /// Timestamps count ticks at TicksPerSecond from zero, so Avancer moves elapsed time
        /// exactly; Interlocked keeps reads from other threads whole.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => Interlocked.Read(ref maintenant);

        public void Avancer(TimeSpan duree) => Interlocked.Add(ref maintenant, duree.Ticks);
    }
}
