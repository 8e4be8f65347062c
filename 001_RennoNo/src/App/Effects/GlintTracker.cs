/*
 * Follows pointer position, presses and presence to decide when a short 14-frame glint may play on
 * the cursor, and which frame to show. TrackMove flags fast flicks and records interaction times;
 * IsHeld then requires 0.4 since the last entry, flick or press. GetGlintFrame starts at most one
 * glint per beat of CycleTiming and plays it over 0.45. PreviewFrames and NextGlintTime tell a
 * caller how often and when to ask again. CursorImage, alongside, owns a bitmap and its hot spot.
 */
using System;
using SkiaSharp;

namespace App.Effects
{
    /// <summary>
    /// Le reflet qui parcourt le curseur : suit les mouvements du pointeur et decide quand le jouer.
    /// </summary>
    public sealed class GlintTracker
    {
        public const double FlickSpeed = 250;
        public const double MinStep = 0.05;
        public const double MaxStep = 0.1;
        public const double PressHoldTime = 0.4;

        private double _lastTime = double.NaN;

        private double _lastX;
        private double _lastY;
        private double _lastInteraction = double.NegativeInfinity;

        private double _glintStart = double.NaN;

        private long _lastBeat = -1;
        private int _played;
        private bool _present;

        private int _interrupted;
        private bool _pressed;

        public bool Present
        {
            get => _present;
            private set => _present = value;
        }

        public bool Presse
        {
            get => _pressed;
            private set => _pressed = value;
        }

        public bool EnCours => !double.IsNaN(_glintStart);

        public int RefletsJoues
        {
            get => _played;
            private set => _played = value;
        }

        public int RefletsInterrompus
        {
            get => _interrupted;
            private set => _interrupted = value;
        }

        public bool TrackMove(double time, double x, double y)
        {
            // The first move after entering or after Reset only records the point and counts as an
            // interaction, never as a flick.
            if (!Present || double.IsNaN(_lastTime))
            {
                Present = true;
                this.Remember(time, x, y);
                _lastInteraction = time;

                return false;
            }

            double dx = x - _lastX;
            double dy = y - _lastY;
            double elapsed = time - _lastTime;

            // Speed is distance over elapsed time clamped to 0.05..0.1: 30 units in 0.02 count as
            // 30 / 0.05 = 600, a flick above 250; 20 units in 0.2 count as 20 / 0.1 = 200, not a
            // flick.
            if (Math.Sqrt(dx * dx + dy * dy) / Math.Clamp(elapsed, GlintTracker.MinStep, GlintTracker.MaxStep) > GlintTracker.FlickSpeed)
            {
                _lastInteraction = time;
                this.Remember(time, x, y);

                return true;
            }

            // The sample is only replaced once at least 0.05 has passed, so a burst of tiny events
            // is measured against an older point rather than against each other.
            if (elapsed >= GlintTracker.MinStep)
            {
                this.Remember(time, x, y);
            }

            return false;
        }

        /// <summary>
        /// Le curseur quitte la fenetre : sa position n'est plus connue.
        /// </summary>
        public void Reset()
        {
            Present = false;
            _lastTime = double.NaN;
        }

        public void SetPressed(double time, bool pressed)
        {
            Presse = pressed;

            if (pressed)
            {
                _lastInteraction = time;
            }
        }

        /// <summary>
        /// Ordinary moves don't refresh _lastInteraction, so a slowly moving pointer still counts
        /// as held once 0.4 has passed since entry, the last flick or the last press.
        /// </summary>
        public bool IsHeld(double time)
        {
            return Present && !Presse && time - _lastInteraction >= GlintTracker.PressHoldTime;
        }

        public int GetGlintFrame(double time, double reflectionTime, bool canShow)
        {
            if (EnCours)
            {
                if (!canShow || !Present || Presse)
                {
                    this.Interrupt();

                    return -1;
                }

                // Example: 0.2 after the start gives floor(0.2 / 0.45 * 14) = floor(6.22) = 6;
                // from 0.45 on, the frame reaches 14 and the glint ends as played.
                int frame = (int)Math.Floor((time - _glintStart) / 0.45 * 14);

                if (frame >= 14)
                {
                    _glintStart = double.NaN;
                    RefletsJoues = this.RefletsJoues + 1;

                    return -1;
                }

                return Math.Max(0, frame);
            }

            long beat = CycleTiming.BeatIndex(reflectionTime);

            // Recording _lastBeat when a glint starts keeps each beat to at most one glint, even
            // if that glint ends or is interrupted within the same beat.
            if (!canShow || beat < 0 || beat == _lastBeat || !this.IsHeld(time))
            {
                return -1;
            }

            _glintStart = time;
            _lastBeat = beat;

            return 0;
        }

        public void Interrupt()
        {
            if (!EnCours)
            {
                return;
            }

            _glintStart = double.NaN;
            RefletsInterrompus = this.RefletsInterrompus + 1;
        }

        public int PreviewFrames(double time, double reflectionTime, bool canShow)
        {
            if (EnCours)
            {
                return 30;
            }

            long beat = CycleTiming.BeatIndex(reflectionTime);

            // Unlike GetGlintFrame, this ignores pressing and the hold delay, so it may ask for 30
            // frames per second before a glint can actually start.
            return canShow && Present && beat >= 0 && beat != _lastBeat ? 30 : 0;
        }

        public double NextGlintTime(double time, double reflectionTime, bool canShow)
        {
            if (EnCours)
            {
                return time;
            }

            if (!canShow || !Present || double.IsNaN(reflectionTime))
            {
                return double.PositiveInfinity;
            }

            long beat = CycleTiming.BeatIndex(reflectionTime);

            if (beat >= 0 && beat != _lastBeat)
            {
                return time;
            }

            // Waits, in caller time, for the gap measured on the reflection timeline up to its
            // next pulse.
            return time + (CycleTiming.NextPulse(reflectionTime) - reflectionTime);
        }

        private void Remember(double time, double x, double y)
        {
            _lastTime = time;
            _lastX = x;
            _lastY = y;
        }
    }

    /// <summary>
    /// L'image d'un curseur et son point chaud.
    /// </summary>
    public sealed class CursorImage : IDisposable
    {
        /// <summary>
        /// Owned by this image: Dispose releases the bitmap, so nothing may use its pixels after
        /// that.
        /// </summary>
        private readonly SKBitmap _pixels;
        private readonly SKPointI _hotSpot;

        public CursorImage(SKBitmap pixels, SKPointI pointChaud)
        {
            ArgumentNullException.ThrowIfNull(pixels);

            _pixels = pixels;
            _hotSpot = pointChaud;
        }

        public SKBitmap Pixels => _pixels;

        public SKPointI PointChaud => _hotSpot;

        public void Dispose()
        {
            Pixels.Dispose();
        }
    }
}
