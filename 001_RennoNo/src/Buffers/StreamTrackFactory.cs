/*
 * Supplies track readers by asking the callback for each track's stream and wrapping it in a Media
 * Foundation decoder, and it creates an output with the default latency and buffer count.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using Launcher.Core;

namespace Buffers;

/// <summary>Ouvre les morceaux à partir d'un flux et crée la sortie à latence normale.</summary>
[SupportedOSPlatform("windows")]
public sealed class StreamTrackFactory : ISessionFactory
{
    private readonly Func<TrackRef, Stream?> _ouvrirLeFlux;

    public StreamTrackFactory(Func<TrackRef, Stream?> ouvrirLeFlux)
    {
        ArgumentNullException.ThrowIfNull(ouvrirLeFlux);
        _ouvrirLeFlux = ouvrirLeFlux;
    }

    public IPlaybackSession CreateSession()
    {
        return new WaveOutput(WaveOutput.DefaultLatency, WaveOutput.DefaultBufferCount);
    }

    public IAudioReader CreateReader(TrackRef morceau)
    {
        ArgumentNullException.ThrowIfNull(morceau);

        // A null stream becomes a FileNotFoundException naming the track's resource. The reader
        // owns the stream and disposes it if opening fails.
        return new MediaFoundationSource(
            _ouvrirLeFlux(morceau) ?? throw new FileNotFoundException(Resources.StringTable.GetString4090(), morceau.Ressource));
    }
}
