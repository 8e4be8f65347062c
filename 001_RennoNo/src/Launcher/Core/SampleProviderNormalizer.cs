using Localization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Launcher.Core;

/// <summary>
/// Adapte un fournisseur audio au format accepte par les sorties physiques.
/// </summary>
public static class SampleProviderNormalizer
{
    /// <summary>
    /// Reechantillonne a 48 kHz et passe en stereo une source mono ou stereo.
    /// </summary>
    public static ISampleProvider Normalize(ISampleProvider source)
    {
        ArgumentNullException.ThrowIfNull(source);
        int canaux = source.WaveFormat.Channels;
        if (canaux < 1 || canaux > 2)
            throw new NotSupportedException($"Nombre de canaux non pris en charge : {canaux}.");

        ISampleProvider resultat = source;
        if (resultat.WaveFormat.SampleRate != AudioConstants.SampleRate)
            resultat = new WdlResamplingSampleProvider(resultat, AudioConstants.SampleRate);
        if (canaux == 1)
            resultat = new MonoToStereoSampleProvider(resultat);
        return resultat;
    }
}
