/*
 * Synthesizes two short interface sounds as interleaved stereo float arrays at 48000 frames per
 * second. Each builder first mixes a mono double buffer. BuildChime uses only decaying sine
 * partials from AddPartials, while BuildClick adds a pitch glide before the partials and a burst
 * of differentiated noise after them. Finish then applies raised-cosine fades, scales the peak to
 * the requested volume and copies each frame to both channels. No state is kept between calls, and
 * the noise uses a fixed seed, so every call returns identical samples.
 */
using System;
using Localization;

namespace Auth
{
    /// <summary>
    /// Produit en mémoire les signaux audio courts de l'interface : échantillons stéréo entrelacés à 48 kHz,
    /// normalisés au volume voulu et prêts à être joués.
    /// </summary>
    public static class SoundGenerator
    {
        public const float ChimeVolume = 0.08f;
        public const float ClickVolume = 0.16f;

        public static readonly TimeSpan ChimeDuration = TimeSpan.FromMilliseconds(75);
        public static readonly TimeSpan ClickDuration = TimeSpan.FromMilliseconds(160);

        /// <summary>
        /// AddPartials pairs ratio i with amplitudes[i] and decays[i], so callers must pass arrays
        /// with at least this many entries.
        /// </summary>
        private static readonly double[] PartialRatios = {1.0, 2.7560, 5.4040, 8.9330};

        /// <summary>
        /// Son bref et clair : partiels amortis autour de 1650 Hz. Fondu d'entrée de 0,8 ms et de sortie de
        /// 5 ms pour éviter tout clic de commutation.
        /// </summary>
        public static float[] BuildChime() {
            double[] samples = new double[(int)AudioConstants.ToSamples(ChimeDuration)];
            double[] amplitudes = {1.0, 0.30, 0.10, 0.03};
            double[] decays = {0.012, 0.007, 0.004, 0.0025};
            // With a 1650 Hz base, the partials fall at 1650, about 4547, 8917 and 14739 Hz, all
            // below the 24000 Hz cutoff, and decay with time constants from 12 ms down to 2.5 ms.
            AddPartials(samples, 1650.0, amplitudes, decays);
            // At 48000 per second, the 0.8 ms and 5 ms fades round to 38 and 240 samples.
            return Finish(samples, ChimeVolume, 0.0008, 0.005);
        }

        /// <summary>
        /// Son plus long et plus grave : glissement descendant, partiels autour de 760 Hz et bref souffle initial.
        /// </summary>
        public static float[] BuildClick() {
            int count = (int)AudioConstants.ToSamples(ClickDuration);
            double[] samples = new double[count];
            double phase = 0;
            for (int index = 0; index < count; index++) {
                double time = (double)index / AudioConstants.SampleRate;
                // The pitch starts at 210 Hz and glides toward 130 Hz with a 25 ms time constant,
                // reaching about 159 Hz at 25 ms.
                double frequency = 130 + 80 * Math.Exp(-time / 0.025);
                // Phase is accumulated per sample instead of being computed as frequency times
                // time, so the changing frequency never makes the waveform jump.
                phase = phase + 2 * Math.PI * frequency / AudioConstants.SampleRate;
                samples[index] = samples[index] + 0.9 * Math.Exp(-time / 0.035) * Math.Sin(phase);
            }
            AddPartials(samples, 760.0, new double[] {0.55, 0.28, 0.10, 0.03}, new double[] {0.030, 0.016, 0.008, 0.004});
            // This xorshift generator starts from a fixed seed, so the noise and the click are the
            // same on every call.
            uint state = 0x2545F491u;
            double previous = 0;
            for (int index = 0; index < count; index++) {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                double noise = (double)state / 4294967295L * 2 - 1;
                // Taking the difference of successive noise values tilts the noise toward high
                // frequencies, and the 3 ms decay below keeps it to a brief initial hiss.
                double difference = noise - previous;
                previous = noise;
                samples[index] = samples[index] + 0.35 * Math.Exp(-((double)index / AudioConstants.SampleRate) / 0.003) * difference;
            }
            return Finish(samples, ClickVolume, 0.0005, 0.010);
        }

        private static void AddPartials(double[] samples, double baseFrequency, double[] amplitudes, double[] decays) {
            for (int partial = 0; partial < PartialRatios.Length; partial++) {
                double frequency = baseFrequency * PartialRatios[partial];
                // Partials at or above half the sample rate would alias. Because the ratios
                // ascend, breaking here skips every higher partial too.
                if (frequency >= 24000) {
                    break;
                }

                for (int index = 0; index < samples.Length; index++) {
                    double time = (double)index / AudioConstants.SampleRate;
                    samples[index] = samples[index] + amplitudes[partial] * Math.Exp(-time / decays[partial]) * Math.Sin(2 * Math.PI * frequency * time);
                }
            }
        }

        private static float[] Finish(double[] samples, float volume, double fadeIn, double fadeOut) {
            // Max(1, …) keeps the fade divisions away from zero when a fade rounds to no samples.
            int fadeInSamples = Math.Max(1, (int)Math.Round(fadeIn * AudioConstants.SampleRate));
            int fadeOutSamples = Math.Max(1, (int)Math.Round(fadeOut * AudioConstants.SampleRate));
            for (int index = 0; index < samples.Length; index++) {
                if (index < fadeInSamples) {
                    samples[index] = samples[index] * (0.5 - 0.5 * Math.Cos(Math.PI * index / fadeInSamples));
                }

                // remaining is 0 on the last sample, so the fade-out ends in exact silence. On
                // very short buffers the two fades can overlap, and their factors then multiply.
                int remaining = samples.Length - 1 - index;
                if (remaining < fadeOutSamples) {
                    samples[index] = samples[index] * (0.5 - 0.5 * Math.Cos(Math.PI * remaining / fadeOutSamples));
                }
            }

            double peak = 0;
            foreach (double sample in samples) {
                peak = Math.Max(peak, Math.Abs(sample));
            }

            // The gain makes the largest absolute sample equal volume: a 2.4 peak with volume 0.08
            // gives a gain of 1/30. An all-zero buffer stays silent instead of dividing by zero.
            double gain = peak > 0 ? volume / peak : 0.0;
            float[] output = new float[samples.Length * 2];
            for (int index = 0; index < samples.Length; index++) {
                float value = (float)(samples[index] * gain);
                for (int channel = 0; channel < 2; channel++) {
                    output[index * 2 + channel] = value;
                }
            }

            return output;
        }
    }
}
