// Stand-in for the Windows audio output (NAudio WaveOutEvent behind Buffers.WaveOutput), which this
// machine does not have. Each session pulls ReadSamples from its source on its own thread, 10 ms at a
// time at 48 kHz stereo as the device would, and keeps every sample it read. Like WaveOutEvent it stops
// by itself when the source gives nothing more (or throws), and reports it unless the program closed
// it. Compiled into the tests only; the program never needs it.
using System.Diagnostics;
using Launcher.Core;
using Localization;

namespace Stubs.Audio;

/// <summary>Ouvre des sessions de substitution, et les lecteurs de morceaux qu'on lui donne.</summary>
public sealed class SortieAudioDeSubstitution : ISessionSource, ISessionFactory
{
    private readonly Func<TrackRef, IAudioReader>? ouvrirLeMorceau;
    private readonly List<SessionDeSubstitution> sessions = new();

    public SortieAudioDeSubstitution(Func<TrackRef, IAudioReader>? ouvrirLeMorceau = null)
    {
        this.ouvrirLeMorceau = ouvrirLeMorceau;
    }

    /// <summary>Les sessions ouvertes jusqu'ici, dans l'ordre.</summary>
    public IReadOnlyList<SessionDeSubstitution> Sessions
    {
        get
        {
            lock (sessions)
            {
                return sessions.ToArray();
            }
        }
    }

    public IPlaybackSession Connect()
    {
        var session = new SessionDeSubstitution();
        lock (sessions)
        {
            sessions.Add(session);
        }

        return session;
    }

    public IPlaybackSession CreateSession() => Connect();

    public IAudioReader CreateReader(TrackRef morceau)
        => ouvrirLeMorceau?.Invoke(morceau) ?? throw new FileNotFoundException(morceau.Titre, morceau.Ressource);
}

/// <summary>Une sortie qui tire sa source au rythme de 48 000 trames par seconde et garde ce qu'elle a lu.</summary>
public sealed class SessionDeSubstitution : IPlaybackSession
{
    private const int TramesParBloc = 480;

    private readonly object verrou = new();
    private readonly List<float> lus = new();
    private IAudioSource? source;
    private Action<Exception>? quandElleSArrete;
    private Thread? fil;
    private volatile bool enLecture;
    private volatile bool fermee;

    /// <summary>Tout ce que la sortie a lu, stéréo entrelacé.</summary>
    public float[] Lus
    {
        get
        {
            lock (verrou)
            {
                return lus.ToArray();
            }
        }
    }

    /// <summary>Le nombre d'échantillons lus.</summary>
    public int NombreLus
    {
        get
        {
            lock (verrou)
            {
                return lus.Count;
            }
        }
    }

    public bool EnLecture => enLecture;

    public void Start(IAudioSource source, Action<Exception> quandElleSArrete)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quandElleSArrete);
        this.source = source;
        this.quandElleSArrete = quandElleSArrete;
    }

    public void Play()
    {
        if (source is null || fermee)
        {
            throw new InvalidOperationException("session not started or closed");
        }

        enLecture = true;
        if (fil is null)
        {
            fil = new Thread(Tirer) { IsBackground = true, Name = "stand-in audio output" };
            fil.Start();
        }
    }

    public void Stop() => enLecture = false;

    public void Close()
    {
        fermee = true;
        enLecture = false;
        if (fil is not null && fil != Thread.CurrentThread)
        {
            fil.Join();
        }
    }

    public void Dispose() => Close();

    private void Tirer()
    {
        var bloc = new float[TramesParBloc * 2];
        var horloge = Stopwatch.StartNew();
        long tirees = 0;
        while (!fermee)
        {
            if (!enLecture)
            {
                Thread.Sleep(1);
                horloge.Restart();
                tirees = 0;
                continue;
            }

            if (tirees >= horloge.ElapsedTicks * AudioConstants.SampleRate / Stopwatch.Frequency)
            {
                Thread.Sleep(1);
                continue;
            }

            int n;
            try
            {
                n = source!.ReadSamples(bloc, 0, bloc.Length);
            }
            catch (Exception erreur)
            {
                Arreter(erreur);
                return;
            }

            if (n <= 0)
            {
                Arreter(null);
                return;
            }

            lock (verrou)
            {
                lus.AddRange(new ArraySegment<float>(bloc, 0, n));
            }

            tirees += TramesParBloc;
        }
    }

    private void Arreter(Exception? erreur)
    {
        enLecture = false;
        if (!fermee)
        {
            quandElleSArrete!(erreur!);
        }
    }
}
