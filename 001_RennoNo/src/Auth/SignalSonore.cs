/*
 * Turns a decoded WAV into interleaved stereo floats for playback. WavDecoder walks the RIFF
 * chunks, checks the format and converts each sample to a float, producing an AudioClip.
 * ReadClipSamples wraps a clip as a sample provider, passes it through the normalizer and reads at
 * most two seconds. NormalizeWithFade then scales the peak and can taper the tail. The decoder
 * reports every rejection as null plus a reason instead of throwing.
 */
using NAudio.Wave;

namespace Auth;

/// <summary>
/// Lecture et mise en forme des échantillons d'un signal décodé : lecture bornée dans le temps,
/// normalisation de crête et fondu de fin optionnel.
/// </summary>
public static class SampleProcessor
{
    /// <summary>Crête sous laquelle le signal est considéré comme silencieux.</summary>
    public const float SilenceThreshold = 0.0001f;

    /// <summary>Durée maximale lue d'un signal.</summary>
    public static readonly TimeSpan MaxReadDuration = TimeSpan.FromSeconds(2);

    /// <summary>Durée du fondu de fin.</summary>
    public static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(250);

    /// <summary>Lit les échantillons normalisés d'un signal décodé.</summary>
    public static float[] ReadClipSamples(AudioClip son, out bool tronque)
    {
        ArgumentNullException.ThrowIfNull(son, nameof(son));
        // The Read method of the provider returned by Normalize becomes the delegate passed on, so
        // the two-second cap applies to that provider's output.
        return ReadSamples(global::Launcher.Core.SampleProviderNormalizer.Normalize(new ClipSampleProvider(son)).Read, out tronque);
    }

    /// <summary>
    /// Lit au plus <see cref="MaxReadDuration"/> d'échantillons stéréo ; <paramref name="tronque"/>
    /// indique qu'il restait des échantillons au-delà.
    /// </summary>
    public static float[] ReadSamples(Func<float[], int, int, int> lecture, out bool tronque)
    {
        ArgumentNullException.ThrowIfNull(lecture, nameof(lecture));
        // The capacity is the sample count for MaxReadDuration times two, one slot for each
        // channel of a stereo frame.
        var capacite = (int)global::Localization.AudioConstants.ToSamples(MaxReadDuration) * 2;
        var echantillons = new float[capacite];
        var lus = 0;

        while (lus < capacite)
        {
            // The delegate follows the ISampleProvider contract: it writes at the offset and
            // returns how many samples it wrote. A result of zero or less ends the loop.
            var n = lecture(echantillons, lus, capacite - lus);
            if (n <= 0)
            {
                break;
            }

            lus += n;
        }

        var sonde = new float[2];
        // The probe read runs only when the buffer is full. If the source still yields samples,
        // the clip was cut short. The probed samples are discarded.
        tronque = lus >= capacite && lecture(sonde, 0, sonde.Length) > 0;
        // Dropping an odd trailing sample keeps whole stereo frames: 7 samples read become 6.
        lus -= lus % 2;
        Array.Resize(ref echantillons, lus);
        return echantillons;
    }

    /// <summary>
    /// Ramène la crête du signal stéréo à <paramref name="crete"/>, avec un fondu de fin en cosinus
    /// si demandé. Retourne <c>null</c> pour un signal vide ou silencieux.
    /// </summary>
    public static float[]? NormalizeWithFade(float[] echantillons, bool fondu, float crete)
    {
        ArgumentNullException.ThrowIfNull(echantillons, nameof(echantillons));
        var maximum = 0f;
        foreach (var echantillon in echantillons)
        {
            maximum = Math.Max(maximum, Math.Abs(echantillon));
        }

        // An empty array leaves the maximum at zero, so the silence test alone already returns
        // null for it.
        if (maximum < SilenceThreshold || echantillons.Length == 0)
        {
            return null;
        }

        // Example: a peak of 0.5 with a target of 0.9 gives a gain of 1.8, and the loudest sample
        // becomes 0.9.
        var gain = crete / maximum;
        var resultat = new float[echantillons.Length];
        var trames = echantillons.Length / 2;
        // The fade length is capped at the number of frames, so a clip shorter than FadeDuration
        // fades over its whole length.
        var tramesFondu = fondu ? (int)Math.Min(trames, global::Localization.AudioConstants.ToSamples(FadeDuration)) : 0;

        for (var trame = 0; trame < trames; trame++)
        {
            var restantes = trames - 1 - trame;
            // restantes counts the frames after this one. The envelope is 0 on the last frame, 0.5
            // halfway through the fade, and rises towards 1 where the fade begins. Frames before
            // the fade keep full gain.
            var enveloppe = restantes < tramesFondu ? 0.5 - 0.5 * Math.Cos(Math.PI * restantes / tramesFondu) : 1d;
            for (var canal = 0; canal < 2; canal++)
            {
                var k = trame * 2 + canal;
                resultat[k] = (float)(echantillons[k] * gain * enveloppe);
            }
        }

        return resultat;
    }

    private sealed class ClipSampleProvider : ISampleProvider
    {
        private AudioClip clip;
        private int position;
        private readonly WaveFormat format;

        /// <summary>Enveloppe le signal décodé — le format de sortie (float, fréquence, canaux) y est figé.</summary>
        public ClipSampleProvider(AudioClip son)
        {
            this.clip = son;
            this.format = WaveFormat.CreateIeeeFloatWaveFormat(this.clip.Frequence, this.clip.Canaux);
        }

        /// <summary>Format de sortie (float, fréquence et canaux du signal décodé).</summary>
        public WaveFormat WaveFormat => this.format;

        /// <summary>Lit la prochaine tranche du signal — coupe à sa fin.</summary>
        public int Read(float[] buffer, int offset, int count)
        {
            // Copies what remains, up to count, and advances position. Once the end is reached it
            // returns 0, which ends the caller's read loop.
            var n = Math.Min(count, this.clip.Echantillons.Length - this.position);
            Array.Copy(this.clip.Echantillons, this.position, buffer, offset, n);
            this.position += n;
            return n;
        }
    }
}

/// <summary>
/// Décodage d'un fichier WAV (PCM 8/16/24/32 bits ou IEEE float 32/64 bits, éventuellement au
/// format extensible) en un signal entrelacé normalisé dans [-1, 1].
/// </summary>
public static class WavDecoder
{
    /// <summary>Code de format PCM entier.</summary>
    public const int FormatPcm = 1;

    /// <summary>Code de format IEEE float.</summary>
    public const int FormatIeeeFloat = 3;

    /// <summary>Code de format extensible.</summary>
    public const int FormatExtensible = 65534;

    /// <summary>
    /// Décode un WAV en signal. Retourne <c>null</c> si le format n'est pas reconnu et signale
    /// le motif dans <paramref name="motif"/>.
    /// </summary>
    public static AudioClip? Decode(byte[] octets, out string? motif)
    {
        ArgumentNullException.ThrowIfNull(octets, "octets");
        motif = null;

        // A RIFF file starts with the "RIFF" tag, a 32-bit size and the "WAVE" tag, so fewer than
        // 12 bytes cannot hold a WAV.
        if (octets.Length < 12 || LireBalise(octets, 0) != "RIFF" || LireBalise(octets, 8) != "WAVE")
        {
            motif = "conteneur WAV absent";
            return null;
        }

        var formatAudio = -1;
        var debutFormat = -1;
        var tailleFormat = 0;
        var debutDonnees = -1;
        var tailleDonnees = 0;

        // Parcours des morceaux : fmt et data sont retenus, les autres sont sautés.
        var i = 12;
        // Each chunk has an 8-byte header, made of a four-character id and a little-endian length,
        // followed by its body. The walk stops as soon as both fmt and data have been found.
        while (i + 8 <= octets.Length && (formatAudio < 0 || debutDonnees < 0))
        {
            var identifiant = LireBalise(octets, i);
            long longueur = LireUInt32(octets, i + 4);
            var j = i + 8;

            // A fmt chunk is taken only if it holds the 16 standard bytes and fits inside the
            // file. Otherwise it is skipped like any other chunk.
            if (identifiant == "fmt " && formatAudio < 0 && longueur >= 16 && j + longueur <= octets.Length)
            {
                formatAudio = LireUInt16(octets, j);
                debutFormat = j;
                tailleFormat = (int)longueur;
            }
            else if (identifiant == "data" && debutDonnees < 0)
            {
                debutDonnees = j;
                // The data length is clipped to the bytes actually present, so a truncated file
                // still decodes what it contains.
                tailleDonnees = (int)Math.Min(longueur, octets.Length - j);
            }

            // Chunk bodies are padded to an even length, so a 5-byte body ends at j + 6. The walk
            // stops if that end does not move forward or lies past the file.
            var finDeMorceau = j + longueur + longueur % 2;
            if (finDeMorceau <= i || finDeMorceau > octets.Length)
            {
                break;
            }

            i = (int)finDeMorceau;
        }

        if (formatAudio < 0)
        {
            motif = "morceau fmt absent";
            return null;
        }

        if (debutDonnees < 0 || tailleDonnees <= 0)
        {
            motif = "morceau data absent";
            return null;
        }

        // These offsets follow the standard format block: channels at +2, sample rate at +4, block
        // align at +12 and bits per sample at +14.
        var canaux = LireUInt16(octets, debutFormat + 2);
        var frequence = (int)LireUInt32(octets, debutFormat + 4);
        var alignementBloc = LireUInt16(octets, debutFormat + 12);
        var bits = LireUInt16(octets, debutFormat + 14);

        var estExtensible = formatAudio == FormatExtensible;
        // An extensible block needs at least 40 bytes. Its real format code is read from the
        // sub-format at +24 and replaces formatAudio for the checks below.
        if (estExtensible)
        {
            // Le code de format réel est le premier uint16 du GUID de SubFormat.
            if (tailleFormat < 40 || !LireSousFormat(octets, debutFormat + 24, out formatAudio))
            {
                motif = "format WAV extensible non supporté";
                return null;
            }
        }

        if (canaux is < 1 or > 2)
        {
            motif = $"{canaux} canaux non supportés";
            return null;
        }

        if (frequence is < 8000 or > 192000)
        {
            motif = $"fréquence hors bornes : {frequence} Hz";
            return null;
        }

        var estEntier = formatAudio == FormatPcm && bits is 8 or 16 or 24 or 32;
        var estFlottant = formatAudio == FormatIeeeFloat && bits is 32 or 64;
        if (!estEntier && !estFlottant)
        {
            motif = $"format d'échantillon non supporté : format {formatAudio}, {bits} bits";
            return null;
        }

        var octetsParEchantillon = bits / 8;
        // Block align must equal one sample per channel. For example, 2 channels of 16 bits need 4
        // bytes, and any other value is refused.
        if (alignementBloc != canaux * octetsParEchantillon)
        {
            motif = $"cadre de bloc incohérent : {alignementBloc} octets pour {canaux} canaux de {bits} bits";
            return null;
        }

        // Integer division drops a partial last frame: 1003 data bytes at 4 bytes per frame give
        // 250 frames, which is 500 samples.
        var nombreEchantillons = tailleDonnees / alignementBloc * canaux;
        var signal = new float[nombreEchantillons];
        for (var n = 0; n < nombreEchantillons; n++)
        {
            signal[n] = LireEchantillon(octets, debutDonnees + n * octetsParEchantillon, bits, estFlottant);
        }

        var description = (estFlottant ? "IEEE float " : "PCM ") + bits + " bits" + (estExtensible ? " (extensible)" : string.Empty);

        return new AudioClip(signal, canaux, frequence, description);
    }

    private static float LireEchantillon(byte[] octets, int i, int bits, bool estFlottant)
    {
        if (estFlottant)
        {
            // Float samples are returned as stored, without scaling or clamping. 64-bit values are
            // narrowed to float.
            return bits == 32 ? BitConverter.ToSingle(octets, i) : (float)BitConverter.ToDouble(octets, i);
        }

        // 8-bit samples are unsigned and centred on 128, so 0 gives -1 and 255 gives 0.9921875.
        // The short cast makes 16-bit samples signed. 24-bit bytes are shifted into the top three
        // bytes of an int so the sign lands in bit 31, and both 24-bit and 32-bit samples are
        // divided by 2^31.
        return bits switch
        {
            8 => (octets[i] - 128) / 128f,
            16 => (short)(octets[i] | (octets[i + 1] << 8)) / 32768f,
            24 => ((octets[i] << 8) | (octets[i + 1] << 16) | (octets[i + 2] << 24)) / 2147483648f,
            _ => ((octets[i] | (octets[i + 1] << 8) | (octets[i + 2] << 16) | (octets[i + 3] << 24)) / 2147483648f)
        };
    }

    // Suffixe du GUID SubFormat WAVEFORMATEXTENSIBLE (après le code de format)
    private static readonly byte[] SuffixeSousFormat = [0x00, 0x00, 0x00, 0x00, 0x10, 0x00, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71];

    private static bool LireSousFormat(byte[] octets, int i, out int formatAudio)
    {
        // The first two bytes hold the format code. The next 14 bytes must match
        // SuffixeSousFormat, and only codes 1 and 3 are accepted.
        formatAudio = LireUInt16(octets, i);
        for (var k = 0; k < SuffixeSousFormat.Length; k++)
        {
            if (octets[i + 2 + k] != SuffixeSousFormat[k])
            {
                return false;
            }
        }

        return formatAudio is FormatPcm or FormatIeeeFloat;
    }

    private static string LireBalise(byte[] octets, int i)
    {
        // Returns an empty string, which matches none of the compared tags, instead of reading
        // past the end of the array.
        return i + 4 > octets.Length ? string.Empty : System.Text.Encoding.ASCII.GetString(octets, i, 4);
    }

    private static int LireUInt16(byte[] octets, int i)
    {
        // Both readers are little-endian, the byte order RIFF uses for its numbers.
        return octets[i] | (octets[i + 1] << 8);
    }

    private static uint LireUInt32(byte[] octets, int i)
    {
        return octets[i] | ((uint)octets[i + 1] << 8) | ((uint)octets[i + 2] << 16) | ((uint)octets[i + 3] << 24);
    }
}

/// <summary>
/// Signal décodé : échantillons entrelacés, nombre de canaux, fréquence et description du format.
/// </summary>
public sealed record AudioClip(float[] Echantillons, int Canaux, int Frequence, string Description)
{
    /// <summary>Durée du signal en secondes.</summary>
    public double Duree => this.Canaux <= 0 || this.Frequence <= 0 ? 0 : this.Echantillons.Length / (double)this.Canaux / this.Frequence;
}
