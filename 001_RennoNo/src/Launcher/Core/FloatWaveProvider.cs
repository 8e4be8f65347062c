using Localization;
using NAudio.Wave;
using Resources;
using System;

namespace Launcher.Core;

/// <summary>
/// Le côté que NAudio attend : à chaque tour de sortie, la sortie demande un bloc de
/// sons à virgule (quatre octets chacun, deux voies), le moteur ne sait rien de NAudio.
/// </summary>
public sealed class FloatWaveProvider : IWaveProvider
{
    private readonly IAudioSource source;

    private float[] samples = Array.Empty<float>();

    private readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(AudioConstants.SampleRate, AudioConstants.ChannelCount);

    public WaveFormat WaveFormat => format;

    public FloatWaveProvider(IAudioSource flux)
    {
        ArgumentNullException.ThrowIfNull(flux, StringTable.SourceParamName());
        source = flux;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer, StringTable.BufferParamName());
        ArgumentOutOfRangeException.ThrowIfNegative(offset, StringTable.OffsetParamName());
        ArgumentOutOfRangeException.ThrowIfNegative(count, StringTable.CountParamName());
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, buffer.Length - offset, StringTable.CountParamName());
        int sampleCount = count / 4;
        if (sampleCount == 0)
        {
            return 0;
        }
        if (samples.Length < sampleCount)
        {
            samples = new float[sampleCount];
        }
        int read = source.ReadSamples(samples, 0, sampleCount);
        if (read <= 0)
        {
            return 0;
        }
        Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
        return read * 4;
    }
}
