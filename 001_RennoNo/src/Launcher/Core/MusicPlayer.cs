/*
 * Drives the launcher music from one MusicSessionState record. Each public call builds a changed
 * copy and passes it to ApplyState, which stores it, asks MusicPolicy which action fits, and then
 * starts, quiets, fades or closes the engine. The engine is a Buffers.MusicPlayer mixer fed by a
 * TrackQueue and played through an IPlaybackSession; both come from the session factory and are
 * released together in CloseSession. Mixer events are posted through the interface dispatcher
 * before they are handled. Failures to open, play or stop mark the music unavailable instead of
 * propagating, and EtatChange fires only when one of three derived flags flips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Avalonia.Threading;
using Buffers;
using Localization;
using RennoNo.Musique;
using Resources;

namespace Launcher.Core;

public sealed class MusicPlayer : IDisposable
{
    private readonly IReadOnlyList<TrackRef> tracks;

    private readonly PreferenceStore? preferenceStore;

    private readonly ISessionFactory? factory;

    private readonly Action<Action> toInterface;

    private readonly FadeSettings settings;

    private MusicSessionState state;

    /// <summary>
    /// The current mixer, and null when no session is open, which is what Ouverte reports. It is
    /// set and cleared together with session.
    /// </summary>
    private Buffers.MusicPlayer? mixer;

    private IPlaybackSession? session;

    /// <summary>
    /// True once SuspendIfSilent has stopped the output while keeping the mixer. StartOrResume
    /// restarts playback when it sees this flag, and Quiet requests no cut while it is set.
    /// </summary>
    private bool suspended;

    /// <summary>
    /// Set by Dispose so that a later Open is ignored.
    /// </summary>
    private bool disposed;

    public bool Presente => MusicPolicy.IsAudible(state);

    public bool SonsPermis => MusicPolicy.IsInterfaceMusicActive(state);

    public bool Disponible => MusicPolicy.IsMusicAudible(state);

    public bool Allumee => MusicPolicy.CanResumeMusic(state);

    public bool Ouverte => mixer != null;

    public bool Suspendue => suspended;

    public event EventHandler? EtatChange;

    public MusicPlayer(IReadOnlyList<TrackRef> morceaux, PreferenceStore? preference, ISessionFactory? moteur, Action<Action> versLInterface, FadeSettings reglages, bool sonsDeLInterface = false)
    {
        ArgumentNullException.ThrowIfNull(morceaux, StringTable.TracksParamName());
        ArgumentNullException.ThrowIfNull(versLInterface, StringTable.DispatchParamName());
        ArgumentNullException.ThrowIfNull(reglages, StringTable.SettingsParamName());
        tracks = morceaux;
        preferenceStore = preference;
        factory = moteur;
        toInterface = versLInterface;
        settings = reglages;
        bool hasTracks = morceaux.Count > 0;
        // Indisponible starts true when there are tracks but no engine to play them. The saved
        // preference is read only when there is something to play, either tracks or interface
        // sounds. Otherwise, or when there is no store, the preference counts as active.
        state = new MusicSessionState(Presente: hasTracks, Indisponible: hasTracks && moteur == null, SonsIndisponibles: false, PreferenceActive: !(hasTracks || sonsDeLInterface) || (preference?.IsActive() ?? true), FenetreEnRetrait: false, Ouverte: false, EteinteParLeJeu: false, SonsDeLInterface: sonsDeLInterface, Plongee: false);
    }

    public static MusicPlayer CreateEmpty()
    {
        // An inert player with no tracks and no factory, whose dispatched actions run inline
        // instead of being posted to a UI thread.
        return new MusicPlayer(Array.Empty<TrackRef>(), null, null, (Action action) => action(), FadeSettings.DuLauncher);
    }

    /// <summary>
    /// La musique du launcher : les pistes embarquées dans l'assemblage, jouées sous
    /// Windows, les évènements remis au fil de l'interface.
    /// </summary>
    public static MusicPlayer Create()
    {
        Assembly assembly = typeof(MusicPlayer).Assembly;
        IReadOnlyList<TrackRef> trackList = TrackCatalog.ListTracks(assembly);
        bool isWindows = OperatingSystem.IsWindows();
        ISessionFactory? moteur = (OperatingSystem.IsWindows() && trackList.Count > 0) ? new StreamTrackFactory((TrackRef track) => TrackCatalog.OpenStream(assembly, track)) : null;
        // The empty player is used only on a non-Windows machine with no embedded tracks. On
        // Windows the full player is built even when there are no tracks, with interface sounds
        // enabled and no engine.
        MusicPlayer player = ((trackList.Count == 0 && !isWindows) ? CreateEmpty() : new MusicPlayer(trackList, PreferenceStore.LoadDefault(), moteur, (Action action) => Dispatcher.UIThread.Post(action), FadeSettings.DuLauncher, isWindows));
        MusicLog.LogPlaylist(trackList, player.state.PreferenceActive, moteur != null);
        return player;
    }

    public void Open()
    {
        if (!disposed)
        {
            ApplyState(state with { Ouverte = true });
        }
    }

    public void Sync()
    {
        // The policy computes the toggled state, and an unchanged result means there is nothing to
        // do. The preference file is written only when the stored preference itself flips.
        MusicSessionState next = MusicPolicy.ToggleMusicPreference(state);
        if (next == state)
        {
            return;
        }
        if (next.PreferenceActive != state.PreferenceActive)
        {
            preferenceStore?.SaveState(next.PreferenceActive);
        }
        ApplyState(next);
    }

    public void SetWindowHidden(bool enCours)
    {
        ApplyState(state with { FenetreEnRetrait = enCours });
    }

    public void SetUnderwater(bool plongee)
    {
        ApplyState(state with { Plongee = plongee });
    }

    public void ClearGameMute()
    {
        ApplyState(state with { EteinteParLeJeu = false, Plongee = false });
    }

    public void MuteByGame()
    {
        if (!state.EteinteParLeJeu)
        {
            // The message is logged only when the current decision is not already to be silent.
            if (MusicPolicy.DecideMusicAction(state) != CeQueFaitLaMusique.SeTaire)
            {
                MusicLog.LogDisabled();
            }
            ApplyState(state with { EteinteParLeJeu = true });
        }
    }

    /// <summary>
    /// La lecture du son s'est arrêtée en cours de route sans que nous l'ayons
    /// demandé.
    /// </summary>
    public void MarkSoundUnavailable()
    {
        ApplyState(state with { SonsIndisponibles = true });
    }

    public void Dispose()
    {
        // The flag is set before the state change so that a later Open cannot reopen the music.
        disposed = true;
        ApplyState(state with { Ouverte = false });
    }

    /// <summary>
    /// Le seul endroit où cet état change.
    /// </summary>
    private void ApplyState(MusicSessionState etatVise)
    {
        // The state compares by value, so an identical state skips both the policy run and the
        // event.
        if (etatVise == state)
        {
            return;
        }
        // The derived flags are captured before the change. State is then assigned before
        // FollowPolicy, so a failure inside it, which calls ApplyState again through OnSoundLost,
        // starts from the new state.
        var (wasPresent, wasAvailable, wasOn) = (Presente, Disponible, Allumee);
        state = etatVise;
        FollowPolicy();
        // SonsPermis is not compared, so a change that affects only that flag raises no event.
        if (Presente != wasPresent || Disponible != wasAvailable || Allumee != wasOn)
        {
            EtatChange?.Invoke(this, EventArgs.Empty);
        }
    }

    private void FollowPolicy()
    {
        switch (MusicPolicy.DecideMusicAction(state))
        {
            case CeQueFaitLaMusique.Jouer:
                StartOrResume();
                break;
            case CeQueFaitLaMusique.SeTaire:
                Quiet();
                break;
            case CeQueFaitLaMusique.SEteindre:
                FadeOff();
                break;
            // Any action other than the three named ones closes the session.
            default:
                CloseSession();
                break;
        }
    }

    /// <summary>
    /// Allumer ou reprendre.
    /// </summary>
    private void StartOrResume()
    {
        // A mixer that was asked to turn off is not reused. It is closed here so that the next
        // check opens a fresh session.
        if (mixer != null && mixer.ExtinctionDemandee)
        {
            CloseSession();
        }
        if (mixer == null)
        {
            OpenSession();
            return;
        }
        // Resuming fades back in over settings.Reprise, which is one second in the launcher
        // defaults. An output suspended by SuspendIfSilent must also be restarted.
        mixer.Resume(settings.Reprise);
        if (suspended)
        {
            suspended = false;
            try
            {
                session.Play();
            }
            catch (Exception e)
            {
                OnSoundLost(e);
            }
        }
    }

    private void Quiet()
    {
        if (mixer != null && !suspended)
        {
            // While diving, the cut uses Plongee (1.05 s by default) instead of Coupure (0.4 s). A
            // suspended output is already silent, so no cut is requested.
            mixer.Cut(state.Plongee ? settings.Plongee : settings.Coupure);
        }
    }

    private void FadeOff()
    {
        if (mixer != null)
        {
            // When nothing audible is left to fade, the session closes at once. Otherwise the
            // mixer fades out over Extinction.
            if (suspended || mixer.EstSilencieux)
            {
                CloseSession();
            }
            else
            {
                mixer.TurnOff(settings.Extinction);
            }
        }
    }

    private void OpenSession()
    {
        ISessionFactory? sessionFactory = factory;
        if (sessionFactory == null)
        {
            return;
        }
        long timestamp = Stopwatch.GetTimestamp();
        MixerHolder holder = new MixerHolder();
        IPlaybackSession? playbackSession = null;
        try
        {
            // The holder lets the event callback given to the mixer's constructor reach the mixer
            // being built, which is read at call time. Each event is posted through toInterface
            // before OnMixerEvent sees it.
            holder.Melangeur = new Buffers.MusicPlayer(new TrackQueue(tracks), sessionFactory.CreateReader, settings, delegate (MusicEvent musicEvent)
            {
                toInterface(delegate
                {
                    OnMixerEvent(holder.Melangeur, musicEvent);
                });
            });
            playbackSession = sessionFactory.CreateSession();
            playbackSession.Start(holder.Melangeur, delegate (Exception error)
            {
                OnSessionEnded(playbackSession, error);
            });
            // The fields are assigned only after creation and Start succeed, and before Play, so
            // end callbacks from this session match session in OnSessionEnded.
            mixer = holder.Melangeur;
            session = playbackSession;
            suspended = false;
            playbackSession.Play();
            MusicLog.LogElapsed(Stopwatch.GetElapsedTime(timestamp));
        }
        catch (Exception e)
        {
            // On failure both fields are cleared and the partly built objects are disposed.
            // OnSoundLost then marks the music unavailable, which runs the policy again.
            mixer = null;
            session = null;
            playbackSession?.Dispose();
            holder.Melangeur?.Dispose();
            OnSoundLost(e);
        }
    }

    /// <summary>
    /// Ce qui arrive du moteur, remis sur le fil de l'interface.
    /// </summary>
    private void OnMixerEvent(Buffers.MusicPlayer? melangeur, MusicEvent musicEvent)
    {
        // Events arrive after a dispatch hop, so an event from a mixer that has since been closed
        // or replaced is dropped.
        if (melangeur == null || melangeur != mixer)
        {
            return;
        }
        switch (musicEvent.Genre)
        {
            case GenreDEvenementDeLaMusique.MorceauCommence:
                MusicLog.LogTrackStarted(musicEvent.Morceau, musicEvent.Position);
                break;
            case GenreDEvenementDeLaMusique.Enchainement:
                MusicLog.LogCrossfade(musicEvent.Morceau, musicEvent.Position);
                break;
            case GenreDEvenementDeLaMusique.MorceauEcarte:
                MusicLog.LogTrackError(musicEvent.Morceau, musicEvent.Erreur);
                break;
            case GenreDEvenementDeLaMusique.Silence:
                SuspendIfSilent(melangeur);
                break;
            case GenreDEvenementDeLaMusique.Epuisee:
                MusicLog.LogStopped();
                // Running out of tracks marks the music unavailable, and that change feeds back
                // through the policy.
                ApplyState(state with { Indisponible = true });
                break;
            case GenreDEvenementDeLaMusique.Eteinte:
                break;
        }
    }

    /// <summary>
    /// On arrête la sortie seulement s'il faut toujours se taire et que le moteur
    /// est silencieux.
    /// </summary>
    private void SuspendIfSilent(Buffers.MusicPlayer melangeur)
    {
        // The state is checked again because it may have changed between the engine raising
        // Silence and this posted handler running.
        if (!suspended && MusicPolicy.DecideMusicAction(state) == CeQueFaitLaMusique.SeTaire && melangeur.EstSilencieux)
        {
            try
            {
                session.Stop();
                suspended = true;
            }
            catch (Exception e)
            {
                OnSoundLost(e);
            }
        }
    }

    /// <summary>
    /// Ce que dit la sortie quand elle tombe ou s'arrête d'elle-même.
    /// </summary>
    private void OnSessionEnded(IPlaybackSession sortie, Exception? erreur)
    {
        // Callbacks from a session that was already closed or replaced are ignored. CloseSession
        // clears session before closing, so its own Close is not treated as current here.
        if (sortie != session)
        {
            return;
        }
        if (erreur == null)
        {
            // A clean end closes the session without marking the music unavailable.
            CloseSession();
        }
        else
        {
            OnSoundLost(erreur);
        }
    }

    private void OnSoundLost(Exception erreur)
    {
        MusicLog.LogError(erreur);
        ApplyState(state with { Indisponible = true });
    }

    /// <summary>
    /// On lâche le son d'abord, le moteur ensuite.
    /// </summary>
    private void CloseSession()
    {
        Buffers.MusicPlayer? melangeur = mixer;
        IPlaybackSession? sortie = session;
        // The fields are cleared before anything is closed, so callbacks raised during Close or
        // Dispose see a different session and mixer and are ignored.
        mixer = null;
        session = null;
        suspended = false;
        if (melangeur != null)
        {
            long timestamp = Stopwatch.GetTimestamp();
            // Errors from Close are swallowed so that both the output and the mixer are still
            // disposed. The statistics are then read from the disposed mixer together with the
            // time this took.
            try
            {
                sortie?.Close();
            }
            catch (Exception)
            {
            }
            sortie?.Dispose();
            melangeur.Dispose();
            MusicLog.LogStatistics(melangeur.GetStatus(), Stopwatch.GetElapsedTime(timestamp));
        }
    }

    /// <summary>
    /// A mutable box for the mixer reference, shared between OpenSession and the mixer's event
    /// callback.
    /// </summary>
    private sealed class MixerHolder
    {
        public Buffers.MusicPlayer? Melangeur { get; set; }
    }
}
