/*
 * Mixes short stereo sounds into the buffer an audio output pulls from. Play adds a voice that
 * reads the caller's array in place. ReadSamples, called on the audio thread, sums every voice,
 * fades out interrupted ones and clamps the result. It also counts silent frames so that a
 * callback fires once after 1.5 s with no voices. Play, ReadSamples and VoixEnCours share the
 * voice list and the silence counters under one lock.
 */
namespace Buffers;

/// <summary>
/// Mixeur des sons de l'interface : mélange jusqu'à <see cref="MaxConcurrentVoices"/> voix en
/// parallèle, sans recopie (les voix partagent le buffer du signal, en lecture seule), et prévient
/// quand le silence dure.
/// </summary>
public sealed class VoiceMixer : global::Launcher.Core.IAudioSource
{
    /// <summary>Nombre maximal de voix jouées en même temps.</summary>
    public const int MaxConcurrentVoices = 4;

    /// <summary>Durée de silence après laquelle le rappel de silence est invoqué, sur le fil audio.</summary>
    public static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>Durée du release anti-clic d'une voix interrompue.</summary>
    public static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(5);

    private readonly Action? quandLeSilenceDure;
    /// <summary>
    /// silenceEcoule counts silent frames since the last Play. silenceSignale lets the callback
    /// fire only once per silent stretch, until Play clears it.
    /// </summary>
    private long silenceEcoule;
    private bool silenceSignale;
    private readonly object verrou = new();
    private readonly List<ActiveVoice> voix = new(6);
    private readonly long seuilSilence = global::Localization.AudioConstants.ToSamples(SilenceTimeout);
    private readonly int tramesFondu = (int)global::Localization.AudioConstants.ToSamples(FadeDuration);

    /// <summary>Crée le mixeur ; <paramref name="quandLeSilenceDure"/> est invoqué une fois par période de silence établi.</summary>
    public VoiceMixer(Action? quandLeSilenceDure = null)
    {
        this.quandLeSilenceDure = quandLeSilenceDure;
    }

    /// <summary>Le nombre de voix actuellement en cours, hors voix en release.</summary>
    public int VoixEnCours
    {
        get
        {
            lock (this.verrou)
            {
                return this.CompterVoixPleines();
            }
        }
    }

    /// <summary>
    /// Démarre un son sur une nouvelle voix. Si le plafond de voix est atteint, la plus ancienne
    /// voix pleine passe en release.
    /// </summary>
    public void Play(float[] son)
    {
        ArgumentNullException.ThrowIfNull(son, nameof(son));

        lock (this.verrou)
        {
            // Only full voices count against the cap; voices already in release do not. The list
            // can therefore hold more than four voices for a short time.
            if (this.CompterVoixPleines() >= MaxConcurrentVoices)
            {
                // Voices are appended at the end, so the first full voice in the list is the
                // oldest one.
                foreach (var v in this.voix)
                {
                    if (v.Restantes < 0)
                    {
                        v.Restantes = this.tramesFondu;
                        break;
                    }
                }
            }

            this.voix.Add(new ActiveVoice(son));
            this.silenceEcoule = 0;
            this.silenceSignale = false;
        }
    }

    /// <summary>Mélange les voix en cours dans le buffer de destination (float stéréo entrelacé), écrête à [-1, 1] et remplit toujours la demande.</summary>
    public int ReadSamples(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer, nameof(buffer));

        if (count <= 0)
        {
            return 0;
        }

        // The destination is cleared first because every voice is added into it with +=.
        Array.Clear(buffer, offset, count);
        var silenceAtteint = false;

        lock (this.verrou)
        {
            // Walking backwards lets RemoveAt drop a finished voice without skipping the one after
            // it.
            for (var i = this.voix.Count - 1; i >= 0; i--)
            {
                var v = this.voix[i];
                var echantillons = Math.Min(count, v.Samples.Length - v.Position);

                // Une voix en release ne joue que le reste de son enveloppe décroissante.
                if (v.Restantes >= 0)
                {
                    // A voice in release mixes at most Restantes frames of two samples each. Its
                    // gain falls linearly as (Restantes minus frame index) divided by (tramesFondu
                    // + 1). With tramesFondu at 4 and a fresh release, the frames get 4/5, 3/5,
                    // 2/5 and 1/5. Restantes then reaches 0 and the voice is removed.
                    echantillons = Math.Min(echantillons, v.Restantes * 2);
                    for (var k = 0; k < echantillons; k++)
                    {
                        var trame = k / 2;
                        var gain = (float)(v.Restantes - trame) / (this.tramesFondu + 1);
                        buffer[offset + k] += v.Samples[v.Position + k] * gain;
                    }

                    v.Restantes -= echantillons / 2;
                }
                else
                {
                    for (var k = 0; k < echantillons; k++)
                    {
                        buffer[offset + k] += v.Samples[v.Position + k];
                    }
                }

                // Position advances in samples, not frames, to match the interleaved array.
                v.Position += echantillons;

                if (v.Position >= v.Samples.Length || v.Restantes == 0)
                {
                    this.voix.RemoveAt(i);
                }
            }

            if (this.voix.Count == 0)
            {
                // Silence is counted in frames, and only for reads that leave no voice: a
                // 1024-sample request adds 512.
                this.silenceEcoule += count / 2;

                if (!this.silenceSignale && this.silenceEcoule >= this.seuilSilence)
                {
                    this.silenceSignale = true;
                    silenceAtteint = true;
                }
            }
        }

        // Clamping happens after all voices are summed, so voices whose sum goes past 1 are cut at
        // ±1.
        for (var k = 0; k < count; k++)
        {
            buffer[offset + k] = Math.Clamp(buffer[offset + k], -1f, 1f);
        }

        if (silenceAtteint)
        {
            // The callback runs after the lock is released, so it runs without holding the mixer
            // lock and can call Play or VoixEnCours.
            this.quandLeSilenceDure?.Invoke();
        }

        // The full count is always reported. When no voice is playing, the buffer is all zeros.
        return count;
    }

    private int CompterVoixPleines()
    {
        var compteur = 0;
        foreach (var v in this.voix)
        {
            if (v.Restantes < 0)
            {
                compteur++;
            }
        }

        return compteur;
    }

    private sealed class ActiveVoice
    {
        private readonly float[] samples;
        private int position;
        private int restantes;

        /// <summary>Voix neuve, sans release en cours.</summary>
        public ActiveVoice(float[] son)
        {
            this.samples = son;
            // -1 marks a voice playing in full. Any value from 0 upwards counts the release frames
            // still left.
            this.restantes = -1;
        }

        public float[] Samples => this.samples;

        public int Position
        {
            get => this.position;
            set => this.position = value;
        }

        public int Restantes
        {
            get => this.restantes;
            set => this.restantes = value;
        }
    }
}
