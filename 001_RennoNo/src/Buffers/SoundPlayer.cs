/*
 * Plays one short hover or click sound per gesture through an output session that Open creates on
 * the first sound. CloseSession tears the session down when the mixer goes idle, when the session
 * ends or when a failure occurs. Play checks disposal, failure, a missing session source, the
 * allowed predicate and the throttle before mixing the samples chosen by SelectSamples. Prepare
 * sets the throttle's start time and loads the bundled clips on a worker thread; until that task
 * succeeds, synthesised tones are used. Mixer and session callbacks are routed through toUi, a
 * failure is permanent, and Dispose logs a summary.
 */
namespace Buffers;

using System.Diagnostics;

using Avalonia.Threading;

using RennoNo.Sons;

using Auth;

using Launcher;
using Launcher.Core;
/// <summary>
/// Le service des sons du launcher : il ouvre une sortie à la demande, joue un son
/// par survol ou clic, et se tait après une panne
/// </summary>
/// <remarks>
/// L'ouverture de la sortie a lieu au premier son, pas au démarrage
/// </remarks>
public sealed class SoundPlayer
        : ILauncherCheck,
          IDisposable
{
    /// <summary>
    /// Le moteur qui ouvre les sorties, nul sans son
    /// </summary>
    private readonly ISessionSource sessionSource;

    /// <summary>
    /// Le prédicat du réglage des sons, relu à chaque son
    /// </summary>
    private readonly System.Func<bool> soundsAllowed;

    /// <summary>
    /// Le filtre des sons trop rapprochés
    /// </summary>
    private readonly SoundThrottle throttle = new();

    /// <summary>
    /// Le relais qui ramène une action sur le fil d'interface
    /// </summary>
    private readonly System.Action<System.Action> toUi;

    /// <summary>
    /// L'horloge du service
    /// </summary>
    private readonly System.TimeProvider time;

    /// <summary>
    /// L'action à faire à la première panne, souvent nulle
    /// </summary>
    private readonly System.Action onFailure;

    /// <summary>
    /// L'horodatage du démarrage du service
    /// </summary>
    private readonly long startTimestamp;

    /// <summary>
    /// La fonction des préparatifs des tons, souvent nulle
    /// </summary>
    private readonly System.Func<SoundClip> preparer;

    /// <summary>
    /// Le support en cache du <see cref="SonDuLauncher.Clic" />, synthétisé au
    /// premier besoin
    /// </summary>
    private float[]? clickSamples;

    /// <summary>
    /// Le support en cache du <see cref="SonDuLauncher.Survol" />, synthétisé au
    /// premier besoin
    /// </summary>
    private float[]? hoverSamples;

    /// <summary>
    /// La tâche des préparatifs des tons, après leur début
    /// </summary>
    private System.Threading.Tasks.Task<SoundClip>? preparation;

    /// <summary>
    /// La tâche qui rapporte les préparatifs au journal
    /// </summary>
    private System.Threading.Tasks.Task? preparationLogged;

    /// <summary>
    /// Le mélangeur des voix de la sortie ouverte
    /// </summary>
    private VoiceMixer? mixer;

    /// <summary>
    /// La sortie ouverte, nulle tant qu'aucun son ne l'a ouverte
    /// </summary>
    private IPlaybackSession? session;

    /// <summary>
    /// Le constat d'une panne : plus jamais de sortie
    /// </summary>
    private bool failed;

    /// <summary>
    /// Marque de fermeture : plus aucun son, plus de sortie
    /// </summary>
    private bool disposed;

    /// <summary>
    /// La durée de l'ouverture la plus lente, en millisecondes
    /// </summary>
    private double slowestOpenMs;

    /// <summary>
    /// Le nombre de sons partis
    /// </summary>
    private int soundsPlayed;

    /// <summary>
    /// Le nombre d'ouvertures de sortie
    /// </summary>
    private int opens;

    /// <summary>
    /// La constitution du service : le moteur, le prédicat du réglage, le relais vers
    /// l'interface, l'horloge, l'action de panne et les préparatifs des tons
    /// </summary>
    /// <remarks>
    /// Sans moteur : aucun son, et <see cref="Play(SonDuLauncher, object)" /> n'est jamais vrai
    /// </remarks>
    public SoundPlayer(
            ISessionSource moteur,
            System.Func<bool> permis,
            System.Action<System.Action> versLInterface,
            System.TimeProvider temps,
            System.Action quandEnPanne = null,
            System.Func<SoundClip> preparer = null)
    {
        System.ArgumentNullException.ThrowIfNull(permis);
        System.ArgumentNullException.ThrowIfNull(versLInterface);
        System.ArgumentNullException.ThrowIfNull(temps);
        sessionSource = moteur;
        soundsAllowed = permis;
        toUi = versLInterface;
        time = temps;
        onFailure = quandEnPanne;
        this.preparer = preparer;
        // Maintenant measures seconds from this timestamp, so throttle times start near zero when
        // the player is constructed.
        startTimestamp = temps.GetTimestamp();
    }

    /// <summary>
    /// Le nombre de sons partis depuis le démarrage
    /// </summary>
    public int SonsPartis
    {
        get => soundsPlayed;
        private set => soundsPlayed = value;
    }

    /// <summary>
    /// Le nombre d'ouvertures de la sortie depuis le démarrage
    /// </summary>
    public int Ouvertures
    {
        get => opens;
        private set => opens = value;
    }

    /// <summary>
    /// Si la sortie est ouverte
    /// </summary>
    public bool Ouverte => session is not null;

    /// <summary>
    /// Si la voie est tombée en panne, et se tait depuis
    /// </summary>
    public bool EnPanne => failed;

    /// <summary>
    /// Un service muet : sans moteur, sans réglage permis, qui exécute les actions sur place
    /// </summary>
    public static SoundPlayer CreateDefault()
        => new(
                null,
                () => false,
                action => action(),
                TimeProvider.System,
                null);

    /// <summary>
    /// Le service du launcher : le moteur sous Windows, le réglage du lecteur, le relais vers le fil
    /// de l'interface, l'horloge du système, la panne signalée au lecteur et les tons intégrés
    /// </summary>
    /// <param name="d">Le lecteur qui porte le réglage des sons</param>
    public static SoundPlayer Create(Launcher.Core.MusicPlayer d)
    {
        System.ArgumentNullException.ThrowIfNull(d);
        // The session source is created only on Windows; elsewhere it is null and Play always
        // returns false. toUi posts callbacks to the Avalonia UI thread, and the first failure
        // calls MarkSoundUnavailable on the player.
        return new(
                OperatingSystem.IsWindows() ? new AudioBackend() : null,
                () => d.SonsPermis,
                a => Dispatcher.UIThread.Post(a),
                TimeProvider.System,
                () => d.MarkSoundUnavailable(),
                SoundLoader.LoadDefault);
    }

    /// <summary>
    /// La tâche des préparatifs des tons, ou une tâche terminée sans préparatifs
    /// </summary>
    public System.Threading.Tasks.Task Prepares
        => preparationLogged ?? System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Le support d'un son : celui des tons préparés s'ils sont prêts, sinon le ton synthétisé
    /// </summary>
    private float[] SelectSamples(SonDuLauncher son)
    {
        var prepared = preparation;
        // A preparation that is still running, has faulted or was cancelled is ignored. The
        // synthesised tones therefore serve until the loaded clips are ready, and for good if
        // loading failed.
        if (prepared is { IsCompletedSuccessfully: true })
        {
            return prepared.Result.SamplesFor(son);
        }

        // Each synthesised tone is built on the first request for it and then reused from its
        // field.
        return son == SonDuLauncher.Clic
                   ? clickSamples ??= SoundGenerator.BuildClick()
                   : hoverSamples ??= SoundGenerator.BuildChime();
    }

    /// <summary>
    /// Fixe l'instant de départ du filtre et lance une fois les préparatifs des tons
    /// hors du fil d'interface, avec leur rapport au journal
    /// </summary>
    public void Prepare()
    {
        // The throttle's start time is reset on every call, even when preparation has already
        // started.
        throttle.SetStartTime(Maintenant);
        // Preparation runs at most once; without a preparer, only the throttle is set.
        if (preparer is null || preparation is not null)
        {
            return;
        }

        preparation = System.Threading.Tasks.Task.Run(preparer);
        // The continuation runs on the default scheduler whatever the caller's context. A
        // successful result goes to A when Avertir is set and to a otherwise, and a failure goes
        // to A with the task's exception. Prepares exposes this task, so a caller can wait until
        // the result is logged.
        preparationLogged = preparation.ContinueWith(
                task =>
                {
                    if (task.IsCompletedSuccessfully)
                    {
                        if (task.Result.Avertir)
                        {
                            Logger.Courant.Signaler(task.Result.Phrase, null);
                        }
                        else
                        {
                            Logger.Courant.Informer(task.Result.Phrase);
                        }
                    }
                    else
                    {
                        Logger.Courant.Signaler("Sons : les tons n'ont pas préparé", task.Exception);
                    }
                },
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Joue le son d'un geste s'il est permis et passe le filtre, en ouvrant la sortie au besoin
    /// </summary>
    public bool Play(SonDuLauncher son, object source)
    {
        // The throttle is asked last, so it is consulted only when nothing else blocks the sound.
        // The allowed predicate is re-read on every call, so a settings change applies at once.
        if (disposed || failed || sessionSource is null || !soundsAllowed() || !throttle.ShouldPlay(son, source, Maintenant))
        {
            return false;
        }

        // A failed open has already set the failed state, so later calls stop at the first check.
        if (!Open())
        {
            return false;
        }

        // After a successful Open the mixer is non-null, and SonsPartis counts only sounds handed
        // to the mixer.
        mixer.Play(SelectSamples(son));
        SonsPartis++;
        return true;
    }

    /// <summary>
    /// La fermeture : ferme la sortie et écrit le bilan au journal si des sons sont partis
    /// </summary>
    public void Dispose()
    {
        // Disposal happens once; later calls return without closing or logging again.
        if (disposed)
        {
            return;
        }

        disposed = true;
        CloseSession();
        // No summary is written when nothing played, for example when sounds stayed disabled the
        // whole time.
        if (SonsPartis > 0)
        {
            Logger.Courant.Informer(
                    $"Sons : {SonsPartis} son(s), {Ouvertures} ouverture(s) deTon, plus lente {slowestOpenMs:0.0} ms");
        }
    }

    /// <summary>
    /// Le temps écoulé, en secondes, depuis le démarrage du service
    /// </summary>
    private double Maintenant
        => time.GetElapsedTime(startTimestamp).TotalSeconds;

    /// <summary>
    /// La sortie, ouverte à la première demande, ou faux en panne
    /// </summary>
    private bool Open()
    {
        // An open session is reused, so only the first sound after a close pays the opening cost
        // timed below.
        if (session is not null)
        {
            return true;
        }

        var started = Stopwatch.GetTimestamp();
        IPlaybackSession? opened = null;
        try
        {
            VoiceMixer? created = null;
            // The idle callback captures the variable rather than its current value, so when it
            // fires it sees the constructed mixer. The null check in OnMixerIdle covers a callback
            // that arrives before the assignment.
            created = new VoiceMixer(() => toUi(() => OnMixerIdle(created)));
            opened = sessionSource.Connect();
            var handle = opened;
            // Each session's end callback carries its own handle, so OnSessionEnded can ignore
            // notices from a session that has since been replaced or closed.
            opened.Start(created, erreur => toUi(() => OnSessionEnded(handle, erreur)));
            // The mixer and session are stored before Play, so callbacks raised once playback
            // starts find them current.
            mixer = created;
            session = opened;
            opened.Play();
            // Ouvertures and the slowest time count only opens that got through Play without
            // throwing, and only the first open is logged with its duration.
            Ouvertures++;
            var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            slowestOpenMs = Math.Max(slowestOpenMs, elapsed);
            if (Ouvertures == 1)
            {
                Logger.Courant.Informer($"Sons : sortie de tons prête en {elapsed:0.0} ms");
            }

            return true;
        }
        catch (Exception ex)
        {
            // A partial open is discarded: the fields are cleared, the session is disposed if
            // Connect returned one, and the player enters the permanent failed state.
            mixer = null;
            session = null;
            opened?.Dispose();
            OnFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Ferme la sortie quand le mélangeur courant n'a plus de voix
    /// </summary>
    private void OnMixerIdle(VoiceMixer? idleMixer)
    {
        // The call is ignored when the idle mixer is no longer current, such as after a close and
        // reopen, or when a voice started between the idle notice and this posted call.
        if (idleMixer is null || !ReferenceEquals(idleMixer, mixer) || idleMixer.VoixEnCours > 0)
        {
            return;
        }

        CloseSession();
    }

    /// <summary>
    /// La fin de la sortie courante : fermeture sans erreur, panne sinon
    /// </summary>
    private void OnSessionEnded(IPlaybackSession endedSession, Exception erreur)
    {
        if (!ReferenceEquals(endedSession, session))
        {
            return;
        }

        // A clean end only closes the session, so the next sound reopens it; an error ends sound
        // for good.
        if (erreur is null)
        {
            CloseSession();
            return;
        }

        OnFailure(erreur);
    }

    /// <summary>
    /// La panne : la sortie se ferme, et la première panne est écrite au journal et signalée
    /// </summary>
    private void OnFailure(Exception error)
    {
        // Later failures still close any session, but they are not logged or reported again.
        var first = !failed;
        failed = true;
        CloseSession();
        if (first)
        {
            Logger.Courant.Signaler(Resources.StringTable.CachedString3894(), error);
            onFailure?.Invoke();
        }
    }

    /// <summary>
    /// Arrête et libère la sortie ouverte, s'il y en a une
    /// </summary>
    private void CloseSession()
    {
        var oldSession = session;
        // The fields are cleared before Close, so any end or idle callback for this session finds
        // it no longer current and returns.
        session = null;
        mixer = null;
        if (oldSession is null)
        {
            return;
        }

        // An exception from Close is swallowed, so Dispose always runs on the old session.
        try
        {
            oldSession.Close();
        }

        catch (Exception)
        {
        }

        oldSession.Dispose();
    }
}
