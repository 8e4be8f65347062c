namespace Launcher.Core;

/// <summary>Ce qui rend des échantillons flottants stéréo entrelacés à 48 kHz.</summary>
public interface IAudioSource
{
    int ReadSamples(float[] tampon, int decalage, int nombre);
}

/// <summary>Une source qu'on ouvre pour un morceau et qu'on libère ensuite.</summary>
public interface IAudioReader : IAudioSource, IDisposable
{
}
