/*
 * Builds the SoundClip for the hover and click tones by trying two embedded resource names per
 * sound, in order, and decoding the first one that exists. Paths ending in the StringSlot874
 * suffix go through WavDecoder, others through the optional decoder, and SampleProcessor then
 * normalises the samples with a fade set per sound. A decode failure, the size limit or a null
 * normalisation substitutes the synthesised tone and sets a warning. The two per-sound phrases are
 * joined into one log sentence.
 */
namespace Auth;

using System.Globalization;

using RennoNo.Sons;

using Buffers;

using Launcher.Core;
/// <summary>
/// Le chargement des deux tons du launcher depuis les ressources intégrées, avec les tons
/// synthétiques en repli
/// </summary>
public static class SoundLoader
{
    /// <summary>
    /// La taille maximale d'un fichier de son lu, en octets
    /// </summary>
    public const int MaxDecodedBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Le dossier des sons
    /// </summary>
    public const string SoundsFolder = "Sons/";

    /// <summary>
    /// Les chemins des ressources essayées pour un son, dans l'ordre
    /// </summary>
    public static IReadOnlyList<string> ResourcePathsFor(SonDuLauncher sound)
    {
        // Every value other than Clic, Survol included, gets the first pair of paths.
        if (sound != SonDuLauncher.Clic)
        {
            return new ReadOnlyWrapper<string>(new[] { Resources.StringTable.StringSlot867(), Resources.StringTable.StringSlot868() });
        }

        return new ReadOnlyWrapper<string>(new[] { Resources.StringTable.StringSlot869(), Resources.StringTable.StringSlot870() });
    }

    /// <summary>
    /// Les tons lus dans les ressources de l'assemblage, avec un décodeur sous Windows seulement
    /// </summary>
    public static SoundClip LoadDefault()
    {
        var assembly = typeof(SoundLoader).Assembly;
        // Off Windows there is no decoder, so a resource without the StringSlot874 suffix falls
        // back with a warning.
        var decoder = OperatingSystem.IsWindows()
                          ? new Func<Stream, IAudioReader>(AudioBackend.CreateTrack)
                          : null;
        // Each path is prefixed with CachedString3895 to form the manifest resource name; a
        // missing resource gives null, and the next path is tried.
        return Load(
                name => assembly.GetManifestResourceStream(Resources.StringTable.CachedString3895() + name),
                decoder);
    }

    /// <summary>
    /// Les deux tons, lus par la fonction d'ouverture donnée
    /// </summary>
    public static SoundClip Load(Func<string, Stream> ouvrir, Func<Stream, IAudioReader> decoderUnMp3)
    {
        ArgumentNullException.ThrowIfNull(ouvrir);
        // Hover is loaded before click, and the warning flag is true if either sound fell back
        // because of an unusable file.
        var (hover, hoverPhrase, hoverWarn) = LoadOne(SonDuLauncher.Survol, ouvrir, decoderUnMp3);
        var (click, clickPhrase, clickWarn) = LoadOne(SonDuLauncher.Clic, ouvrir, decoderUnMp3);
        var phrase =
            $"{Resources.StringTable.StringSlot872()}{hoverPhrase}{Resources.StringTable.StringSlot873()}{clickPhrase}{Resources.StringTable.CachedString17()}";
        return new SoundClip(hover, click, phrase, hoverWarn | clickWarn);
    }

    /// <summary>
    /// Le premier fichier trouvé pour un son, décodé et normalisé, ou le ton synthétique
    /// </summary>
    private static (float[] Samples, string Phrase, bool Warn) LoadOne(
            SonDuLauncher sound,
            Func<string, Stream> ouvrir,
            Func<Stream, IAudioReader> decoderUnMp3)
    {
        // The click uses twice the hover's fade value, which is passed to NormalizeWithFade and
        // repeated in the phrase.
        var fade = sound == SonDuLauncher.Clic ? 0.16f : 0.08f;
        foreach (var path in ResourcePathsFor(sound))
        {
            using var stream = ouvrir(path);
            // Only a missing resource moves on to the next path. A resource that exists but fails
            // ends the search with the synthesised tone.
            if (stream is null)
            {
                continue;
            }

            try
            {
                float[] samples;
                bool truncated;
                string format;
                if (path.EndsWith(Resources.StringTable.StringSlot874(), StringComparison.Ordinal))
                {
                    // When WavDecoder returns null, its out reason goes into the warning phrase.
                    var clip = WavDecoder.Decode(ReadAll(stream), out var reason);
                    if (clip is null)
                    {
                        return (Fallback(sound),
                                $"{Resources.StringTable.StringSlot875()}{path}{Resources.StringTable.StringSlot876()}{reason}{Resources.StringTable.StringSlot877()}",
                                true);
                    }

                    // The truncated flag from the sample reader is passed to the normaliser and
                    // noted in the phrase.
                    samples = SampleProcessor.ReadClipSamples(clip, out truncated);
                    format = string.Create(
                            CultureInfo.InvariantCulture,
                            $"{clip.Description}{Resources.StringTable.StringSlot878()}{clip.Frequence}{Resources.StringTable.StringSlot879()}{clip.Canaux}{Resources.StringTable.StringSlot880()}");
                }
                else
                {
                    if (decoderUnMp3 is null)
                    {
                        return (Fallback(sound),
                                string.Concat(Resources.StringTable.StringSlot875(), path, Resources.StringTable.StringSlot881()),
                                true);
                    }

                    using var reader = decoderUnMp3(stream);
                    samples = SampleProcessor.ReadSamples(reader.ReadSamples, out truncated);
                    format = Resources.StringTable.StringSlot882();
                }

                // A null result from the normaliser counts as unusable and falls back with a
                // warning.
                var normalized = SampleProcessor.NormalizeWithFade(samples, truncated, fade);
                if (normalized is null)
                {
                    return (Fallback(sound),
                            string.Concat(Resources.StringTable.StringSlot875(), path, Resources.StringTable.StringSlot883()),
                            true);
                }

                // The duration divides the sample count by 2 and by 48000; for example, 24000
                // samples give 0.25 seconds.
                var seconds = normalized.Length / 2d / 48000d;
                var numberFormat = Resources.StringTable.StringSlot885();
                var phrase = string.Concat(
                        path,
                        Resources.StringTable.StringSlot884(),
                        seconds.ToString(numberFormat, CultureInfo.InvariantCulture),
                        Resources.StringTable.StringSlot886(),
                        truncated ? Resources.StringTable.StringSlot887() : string.Empty,
                        Resources.StringTable.CachedString160(),
                        format,
                        Resources.StringTable.StringSlot888(),
                        fade.ToString(numberFormat, CultureInfo.InvariantCulture));
                return (normalized, phrase, false);
            }
            catch (Exception ex)
            {
                // Any exception while reading or decoding, including the size limit from ReadAll,
                // falls back and puts only the exception type name in the phrase.
                return (Fallback(sound),
                        $"{Resources.StringTable.StringSlot875()}{path}{Resources.StringTable.StringSlot876()}{ex.GetType().Name}{Resources.StringTable.StringSlot877()}",
                        true);
            }
        }

        // Finding no resource under either path is not a warning; the synthesised tone is used
        // quietly.
        return (Fallback(sound), Resources.StringTable.StringSlot889(), false);
    }

    /// <summary>
    /// Lit tout un flux, au plus <see cref="MaxDecodedBytes" /> octets
    /// </summary>
    private static byte[] ReadAll(Stream stream)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // The limit is checked before each chunk is written. For example, 51 full 81920-byte
        // chunks (4,177,920 bytes) fit, while a 52nd would reach 4,259,840 bytes and throws.
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (memory.Length + read > MaxDecodedBytes)
            {
                throw new InvalidDataException(Resources.StringTable.StringSlot890());
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Le ton synthétique d'un son
    /// </summary>
    private static float[] Fallback(SonDuLauncher sound)
        => sound == SonDuLauncher.Clic ? SoundGenerator.BuildClick() : SoundGenerator.BuildChime();
}
