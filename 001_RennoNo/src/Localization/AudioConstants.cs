using System;

namespace Localization
{
    public static class AudioConstants
    {
        public const int SampleRate = 48000;

        public const int ChannelCount = 2;

        /// <summary>
        /// Le temps en images de quarante-huit mille.
        /// </summary>
        public static long ToSamples(TimeSpan duree)
        {
            return (long)Math.Round(duree.TotalSeconds * SampleRate);
        }
    }
}
