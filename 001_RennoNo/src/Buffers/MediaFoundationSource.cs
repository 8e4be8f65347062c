using System;
using System.IO;
using System.Runtime.Versioning;
using Launcher.Core;
using NAudio.Wave;

namespace Buffers;

/// <summary>Décode un flux avec Media Foundation et le rend en échantillons flottants.
/// Le flux appartient à la source : il est libéré avec elle, ou tout de suite si l'ouverture
/// échoue.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MediaFoundationSource : IAudioReader, IDisposable
{
    private readonly Stream _flux;
    private readonly MediaFoundationReader _lecteur;
    private readonly ISampleProvider _echantillons;

    public MediaFoundationSource(Stream flux)
    {
        _flux = flux;
        MediaFoundationReader? lecteur = null;
        try
        {
            lecteur = new StreamMediaFoundationReader(flux, new MediaFoundationReader.MediaFoundationReaderSettings
            {
                RequestFloatOutput = true,
                SingleReaderObject = true,
            });
            _echantillons = SampleProviderNormalizer.Normalize(lecteur.ToSampleProvider());
            _lecteur = lecteur;
        }
        catch
        {
            lecteur?.Dispose();
            flux.Dispose();
            throw;
        }
    }

    public int ReadSamples(float[] tampon, int decalage, int nombre)
    {
        return _echantillons.Read(tampon, decalage, nombre);
    }

    public void Dispose()
    {
        _lecteur.Dispose();
        _flux.Dispose();
    }
}
