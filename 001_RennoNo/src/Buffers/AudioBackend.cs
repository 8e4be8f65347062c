using System;
using System.IO;
using System.Runtime.Versioning;
using Auth;
using Launcher.Core;

namespace Buffers;

/// <summary>La sortie à faible latence et le décodage d'un flux quelconque.</summary>
[SupportedOSPlatform("windows")]
public sealed class AudioBackend : ISessionSource
{
    public IPlaybackSession Connect()
    {
        return new WaveOutput(WaveOutput.LowLatency, WaveOutput.LowLatencyBufferCount);
    }

    public static IAudioReader CreateTrack(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new MediaFoundationSource(source);
    }
}
