/*
 * Wraps an event-driven NAudio wave output. Start must come before Play because it binds the
 * sample source and the stop callback; Play and Stop resume and pause, and Close or Dispose end
 * output. A stop raised by the output reaches the callback, with its exception, only if neither
 * Close nor Dispose was called first.
 */
using System;
using System.Runtime.Versioning;
using Launcher.Core;
using NAudio.Wave;

namespace Buffers;

/// <summary>La sortie audio Windows. Un arrêt demandé par le programme n'est pas signalé ;
/// seul un arrêt venu de la sortie elle-même l'est.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WaveOutput : IPlaybackSession, IDisposable
{
    public const int DefaultLatency = 300;
    public const int DefaultBufferCount = 3;
    public const int LowLatency = 80;
    public const int LowLatencyBufferCount = 2;

    private readonly WaveOutEvent _sortie;
    private Action<Exception>? _quandElleSArrete;
    private bool _arretVoulu;

    public WaveOutput(int latence, int tampons)
    {
        _sortie = new WaveOutEvent
        {
            DesiredLatency = latence,
            NumberOfBuffers = tampons,
        };
        _sortie.PlaybackStopped += QuandLaSortieSArrete;
    }

    public void Start(IAudioSource source, Action<Exception> quandElleSArrete)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(quandElleSArrete);

        _quandElleSArrete = quandElleSArrete;
        _sortie.Init(new FloatWaveProvider(source));
    }

    public void Play()
    {
        _sortie.Play();
    }

    public void Stop()
    {
        // Only pauses the output, so Play can resume it.
        _sortie.Pause();
    }

    public void Close()
    {
        // The flag is set before stopping, so the PlaybackStopped event that follows is not
        // forwarded as an unexpected stop.
        _arretVoulu = true;
        _sortie.Stop();
    }

    public void Dispose()
    {
        _arretVoulu = true;
        _sortie.Dispose();
    }

    private void QuandLaSortieSArrete(object? sender, StoppedEventArgs e)
    {
        if (!_arretVoulu)
        {
            _quandElleSArrete?.Invoke(e.Exception);
        }
    }
}
