namespace Launcher.Core;

/// <summary>Une sortie audio : elle tire ses échantillons de la source et dit quand elle s'arrête d'elle-même.</summary>
public interface IPlaybackSession : IDisposable
{
    void Start(IAudioSource source, Action<Exception> quandElleSArrete);

    void Play();

    void Stop();

    void Close();
}

/// <summary>Ce qui ouvre une sortie audio.</summary>
public interface ISessionSource
{
    IPlaybackSession Connect();
}

/// <summary>Ce qui ouvre la sortie de la musique et le lecteur de chaque morceau.</summary>
public interface ISessionFactory
{
    IPlaybackSession CreateSession();

    IAudioReader CreateReader(TrackRef morceau);
}
