/*
 * Produces interleaved stereo float samples for an output that pulls them through ReadSamples,
 * playing the programme's tracks one after another with a crossfade between them. Each ReadSamples
 * call holds the read lock while it applies the one pending order left by Cut, Resume or TurnOff.
 * It then fills the buffer block by block, with zeros while silent, or otherwise with the current
 * track or a mix of the outgoing and incoming tracks, scaled by a volume ramp. Events raised
 * during the read are queued and handed to the listener once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Launcher.Core;
using Localization;
using RennoNo.Musique;

namespace Buffers;

/// <summary>Le moteur : lit le programme morceau après morceau et les enchaîne au fondu.
/// <para>
/// Un morceau qui ne s'ouvre pas ou ne donne aucun échantillon est écarté du programme. Les ordres
/// (couper, reprendre, éteindre) sont appliqués au début de la lecture suivante, et les événements
/// sont transmis à l'écouteur hors du verrou de lecture.
/// </para>
/// </summary>
public sealed class MusicPlayer : IAudioSource, IDisposable
{
    public const int SampleBufferLimit = 1024;
    /// <summary>
    /// Largest block, in floats, handled in one pass of the read loop. The two crossfade scratch
    /// buffers have this size, so Lire never asks Remplir for more than they can hold.
    /// </summary>
    private const int TailleDeTravail = 2048;

    private readonly TrackQueue _programme;
    private readonly Func<TrackRef, IAudioReader> _ouvrir;
    private readonly FadeSettings _reglages;
    private readonly int _tailleDAvance;
    private readonly Action<MusicEvent>? _ecouter;
    /// <summary>
    /// Only the latest order waits here, and a newer one replaces one that has not been applied
    /// yet.
    /// </summary>
    private PlayerOrder? _ordreEnAttente;
    private bool _extinctionDemandee;
    private bool _extinctionEnCours;
    /// <summary>
    /// Volatile because EstSilencieux and EstEteinte read these without a lock while the read
    /// thread writes them.
    /// </summary>
    private volatile bool _silencieux;
    private volatile bool _eteinte;
    /// <summary>
    /// Keeps the Epuisee event to one report, even though an exhausted programme is asked again on
    /// every block.
    /// </summary>
    private bool _epuiseeSignalee;
    private bool _libere;
    private PrefetchBuffer? _courant;
    private PrefetchBuffer? _suivant;
    /// <summary>
    /// Length of the crossfade between _courant and _suivant, and how far it has gone, both in
    /// frames.
    /// </summary>
    private long _dureeDuFondu;
    private long _positionDansLeFondu;
    /// <summary>
    /// Frames output, counted whether silent or playing; it stamps events and feeds GetStatus.
    /// </summary>
    private long _echantillonsJoues;
    private int _morceauxOuverts;
    private int _enchainements;
    private long _tempsDeLecture;
    private long _tempsDeLectureMax;
    /// <summary>
    /// Master gain ramp applied per frame; it starts at 0, so the first track fades in over the
    /// Ouverture time.
    /// </summary>
    private readonly AnimatedValue _volume = new(0d);
    private readonly float[] _tamponSortant = new float[TailleDeTravail];
    private readonly float[] _tamponEntrant = new float[TailleDeTravail];
    private readonly object _verrouDeLecture = new();
    private readonly object _verrouDesOrdres = new();
    private readonly List<MusicEvent> _evenements = new();

    public MusicPlayer(TrackQueue programme, Func<TrackRef, IAudioReader> ouvrir, FadeSettings reglages, Action<MusicEvent>? ecouter = null)
    {
        ArgumentNullException.ThrowIfNull(programme);
        ArgumentNullException.ThrowIfNull(ouvrir);
        ArgumentNullException.ThrowIfNull(reglages);

        _programme = programme;
        _ouvrir = ouvrir;
        _reglages = reglages;
        _ecouter = ecouter;
        // Look-ahead per track in interleaved floats: the crossfade length in frames times two
        // channels, floored at 0. For example, 500 frames of crossfade gives 1000 floats.
        _tailleDAvance = (int)Math.Max(0L, AudioConstants.ToSamples(reglages.Enchainement)) * 2;
        _volume.Start(reglages.Volume, AudioConstants.ToSamples(reglages.Ouverture));
    }

    public bool EstSilencieux => _silencieux;

    public bool EstEteinte => _eteinte;

    public bool ExtinctionDemandee
    {
        get
        {
            lock (_verrouDesOrdres)
            {
                return _extinctionDemandee;
            }
        }
    }

    public void Cut(TimeSpan duree) => Ordonner(new PlayerOrder(GenreDOrdre.Couper, duree));

    public void Resume(TimeSpan duree) => Ordonner(new PlayerOrder(GenreDOrdre.Reprendre, duree));

    public void TurnOff(TimeSpan duree) => Ordonner(new PlayerOrder(GenreDOrdre.Eteindre, duree));

    public PlaybackReport GetStatus()
    {
        lock (_verrouDeLecture)
        {
            // Played frames divided by 48000 give seconds. The last value is milliseconds of read
            // time per second of audio: 12 ms over 4 s played gives 3, and it is 0 before anything
            // plays.
            double secondesJouees = _echantillonsJoues / 48000d;
            double millisecondesDeLecture = _tempsDeLecture * 1000d / Stopwatch.Frequency;
            return new PlaybackReport(
                _morceauxOuverts,
                _enchainements,
                secondesJouees,
                _tempsDeLectureMax * 1000d / Stopwatch.Frequency,
                secondesJouees > 0d ? millisecondesDeLecture / secondesJouees : 0d);
        }
    }

    public int ReadSamples(float[] tampon, int decalage, int nombre)
    {
        ArgumentNullException.ThrowIfNull(tampon);

        int lus;
        lock (_verrouDeLecture)
        {
            long debut = Stopwatch.GetTimestamp();
            lus = Lire(tampon, decalage, nombre);
            long duree = Stopwatch.GetTimestamp() - debut;
            _tempsDeLecture += duree;
            _tempsDeLectureMax = Math.Max(_tempsDeLectureMax, duree);
        }

        // Called after the lock is released, so listener work is not counted in the read timing
        // and does not hold the read lock.
        Diffuser();
        return lus;
    }

    public void Dispose()
    {
        lock (_verrouDeLecture)
        {
            // Dispose can be called more than once. Holding the read lock keeps it from freeing
            // buffers in the middle of a read, and Lire returns 0 from then on.
            if (_libere)
            {
                return;
            }

            _libere = true;
            _courant?.Dispose();
            _suivant?.Dispose();
            _courant = null;
            _suivant = null;
        }
    }

    private void Ordonner(PlayerOrder ordre)
    {
        lock (_verrouDesOrdres)
        {
            // Once a turn-off has been ordered, every later order is dropped, so nothing brings
            // the player back.
            if (_extinctionDemandee)
            {
                return;
            }

            _extinctionDemandee = ordre.Genre == GenreDOrdre.Eteindre;
            _ordreEnAttente = ordre;
        }
    }

    private void AppliquerLOrdre()
    {
        PlayerOrder? ordre;
        lock (_verrouDesOrdres)
        {
            ordre = _ordreEnAttente;
            _ordreEnAttente = null;
        }

        if (ordre is null)
        {
            return;
        }

        long duree = AudioConstants.ToSamples(ordre.Duree);
        switch (ordre.Genre)
        {
            case GenreDOrdre.Couper:
                // Already silent: the volume stays at 0 and the Silence event is repeated, so the
                // listener still gets an answer.
                if (_silencieux)
                {
                    Signaler(GenreDEvenementDeLaMusique.Silence, null, null);
                    return;
                }

                // The silent state is only entered once this ramp reaches 0, in AppliquerLeVolume.
                _volume.Start(0d, duree);
                return;
            case GenreDOrdre.Reprendre:
                // Clearing the flag makes Lire fill from the tracks again while the volume ramps
                // up.
                _silencieux = false;
                _volume.Start(_reglages.Volume, duree);
                return;
            default:
                // When already silent the ramp is instant. The silent flag is cleared because only
                // the non-silent path calls AppliquerLeVolume, and that is where the end of the
                // ramp sets _eteinte.
                _extinctionEnCours = true;
                _volume.Start(0d, _silencieux ? 0L : duree);
                _silencieux = false;
                return;
        }
    }

    private int Lire(float[] tampon, int decalage, int nombre)
    {
        if (_libere || _eteinte || nombre <= 0)
        {
            return 0;
        }

        AppliquerLOrdre();

        // Only whole stereo frames are produced, and an odd trailing float is zeroed. If 5001
        // floats are requested, 5000 are filled in blocks of 2048, 2048 and 904, the last one is
        // cleared, and 5001 is returned.
        int utiles = nombre - nombre % 2;
        int ecrits = 0;
        while (ecrits < utiles)
        {
            int bloc = Math.Min(utiles - ecrits, TailleDeTravail);
            if (_silencieux)
            {
                Array.Clear(tampon, decalage + ecrits, bloc);
            }
            else
            {
                Remplir(tampon, decalage + ecrits, bloc);
                AppliquerLeVolume(tampon, decalage + ecrits, bloc);
            }

            ecrits += bloc;
            _echantillonsJoues += bloc / 2;
            // When turn-off completes in this block, the read stops short and returns only what
            // was written; later reads return 0.
            if (_eteinte)
            {
                return ecrits;
            }
        }

        Array.Clear(tampon, decalage + utiles, nombre - utiles);
        return nombre;
    }

    private void Remplir(float[] tampon, int decalage, int nombre)
    {
        // Opens the first track, or the next one after the previous one finished; null when the
        // programme is exhausted.
        _courant ??= OuvrirLeSuivant();

        // While no crossfade is running, the look-ahead is kept topped up. Once the decoder has
        // nothing more, a crossfade starts against what is still buffered.
        if (_courant != null && _suivant == null)
        {
            _courant.Prefill(nombre);
            if (_courant.SourceEpuisee)
            {
                PreparerLEnchainement();
            }
        }

        if (_courant == null)
        {
            Array.Clear(tampon, decalage, nombre);
            return;
        }

        if (_suivant == null)
        {
            int lus = _courant.Read(tampon, decalage, nombre);
            Array.Clear(tampon, decalage + lus, nombre - lus);
            // A track with no successor plays out here and is closed when finished.
            if (_courant.EstFinie)
            {
                Fermer(_courant);
                _courant = null;
            }

            return;
        }

        Melanger(tampon, decalage, nombre);
    }

    private void Melanger(float[] tampon, int decalage, int nombre)
    {
        PrefetchBuffer sortant = _courant!;
        PrefetchBuffer entrant = _suivant!;

        int lusSortant = sortant.Read(_tamponSortant, 0, nombre);
        Array.Clear(_tamponSortant, lusSortant, nombre - lusSortant);
        int lusEntrant = entrant.Read(_tamponEntrant, 0, nombre);
        Array.Clear(_tamponEntrant, lusEntrant, nombre - lusEntrant);

        int trames = nombre / 2;
        for (int trame = 0; trame < trames; trame++)
        {
            // Progress per frame is counted from 1, so the last frame of the fade reaches 1. With
            // a 3000-frame fade and a 2048-float block, the first block covers 1/3000 to
            // 1024/3000, and the position then moves to 1024.
            double avancement = (double)(_positionDansLeFondu + trame + 1L) / _dureeDuFondu;
            float gainSortant = (float)Easing.EaseIn(avancement);
            float gainEntrant = (float)Easing.EaseOut(avancement);
            for (int canal = 0; canal < 2; canal++)
            {
                int indice = trame * 2 + canal;
                tampon[decalage + indice] = _tamponSortant[indice] * gainSortant + _tamponEntrant[indice] * gainEntrant;
            }
        }

        _positionDansLeFondu += trames;

        // An incoming track that decoded nothing is dropped at once and the outgoing one stays
        // current. The next Remplir prepares a new crossfade from what it still has buffered.
        if (entrant.EstFinie && entrant.EchantillonsDecodes == 0L)
        {
            Fermer(entrant);
            _suivant = null;
            return;
        }

        // Fade complete: the outgoing track is closed and the incoming one becomes current.
        if (_positionDansLeFondu >= _dureeDuFondu)
        {
            Fermer(sortant);
            _courant = entrant;
            _suivant = null;
        }
    }

    private void PreparerLEnchainement()
    {
        PrefetchBuffer courant = _courant!;
        // Remaining buffered frames of the outgoing track. The fade lasts exactly that long, so
        // the incoming track reaches full gain as the outgoing audio runs out.
        int restants = courant.Restants / 2;
        if (restants <= 0)
        {
            // Nothing left to fade out, so playback switches straight to the next track without a
            // crossfade.
            Fermer(courant);
            _courant = OuvrirLeSuivant();
            return;
        }

        PrefetchBuffer? suivant = OuvrirLeSuivant();
        if (suivant == null)
        {
            // With no next track, the current one plays out alone, and this is tried again on the
            // following block.
            return;
        }

        _suivant = suivant;
        _dureeDuFondu = restants;
        _positionDansLeFondu = 0L;
        _enchainements++;
        Signaler(GenreDEvenementDeLaMusique.Enchainement, suivant.Morceau, null);
    }

    private PrefetchBuffer? OuvrirLeSuivant()
    {
        // One try per track plus one, so the loop ends even when every track fails, each failure
        // having removed its track.
        int essais = _programme.Morceaux.Count + 1;
        for (int essai = 0; essai < essais; essai++)
        {
            TrackRef? morceau = _programme.Next();
            if (morceau is null)
            {
                break;
            }

            IAudioReader? lecteur = null;
            try
            {
                lecteur = _ouvrir(morceau);
                var tampon = new PrefetchBuffer(morceau, lecteur, _tailleDAvance, TailleDeTravail);
                // The buffer now owns the reader, so the catch must not dispose it; if the buffer
                // constructor throws, the reader is still disposed.
                lecteur = null;
                _morceauxOuverts++;
                Signaler(GenreDEvenementDeLaMusique.MorceauCommence, morceau, null);
                return tampon;
            }
            catch (Exception erreur)
            {
                lecteur?.Dispose();
                _programme.Remove(morceau);
                Signaler(GenreDEvenementDeLaMusique.MorceauEcarte, morceau, erreur);
            }
        }

        if (!_epuiseeSignalee)
        {
            _epuiseeSignalee = true;
            Signaler(GenreDEvenementDeLaMusique.Epuisee, null, null);
        }

        return null;
    }

    private void Fermer(PrefetchBuffer tampon)
    {
        // A track that failed or produced no samples is removed from the programme so it is not
        // picked again.
        if (tampon.Erreur != null || tampon.EchantillonsDecodes == 0L)
        {
            _programme.Remove(tampon.Morceau);
            Signaler(GenreDEvenementDeLaMusique.MorceauEcarte, tampon.Morceau, tampon.Erreur);
        }

        tampon.Dispose();
    }

    private void AppliquerLeVolume(float[] tampon, int decalage, int nombre)
    {
        int trames = nombre / 2;
        for (int trame = 0; trame < trames; trame++)
        {
            // One gain step per frame, shared by both channels; results are clamped to the range
            // -1 to 1.
            float gain = (float)_volume.Step();
            for (int canal = 0; canal < 2; canal++)
            {
                int indice = decalage + trame * 2 + canal;
                tampon[indice] = Math.Clamp(tampon[indice] * gain, -1f, 1f);
            }
        }

        // When the ramp has ended at 0, this means either a turn-off, which ends playback, or a
        // cut, which switches Lire to writing zeros.
        if (_volume.EnMouvement || _volume.Cible > 0d)
        {
            return;
        }

        if (_extinctionEnCours)
        {
            _eteinte = true;
            Signaler(GenreDEvenementDeLaMusique.Eteinte, null, null);
            return;
        }

        if (!_silencieux)
        {
            _silencieux = true;
            Signaler(GenreDEvenementDeLaMusique.Silence, null, null);
        }
    }

    private void Signaler(GenreDEvenementDeLaMusique genre, TrackRef? morceau, Exception? erreur)
    {
        // Only queues the event, stamped with the frames played so far. Callers hold the read
        // lock, and Diffuser delivers the event.
        _evenements.Add(new MusicEvent(genre, morceau, erreur, _echantillonsJoues));
    }

    private void Diffuser()
    {
        MusicEvent[] aDiffuser;
        lock (_verrouDeLecture)
        {
            if (_evenements.Count == 0)
            {
                return;
            }

            // The queue is emptied even when there is no listener, so it cannot grow.
            aDiffuser = _evenements.ToArray();
            _evenements.Clear();
        }

        if (_ecouter == null)
        {
            return;
        }

        foreach (MusicEvent evenement in aDiffuser)
        {
            _ecouter(evenement);
        }
    }

    private sealed record PlayerOrder(GenreDOrdre Genre, TimeSpan Duree);

    private enum GenreDOrdre
    {
        Couper = 0,
        Reprendre = 1,
        Eteindre = 2,
    }
}
