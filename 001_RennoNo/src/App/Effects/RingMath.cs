/*
 * Constants and small helpers for drawing a progress ring. Points are computed relative to the
 * ring's centre, with y pointing down and fractions counted from twelve o'clock.
 */
using System;
using Avalonia;
using Avalonia.Input;
using RennoNo.Effets.Rendara;

namespace App.Effects
{
    public static class RingMath
    {
        public const double RingRadius = 150;
        public const double OuterRingSize = 193;
        public const double MidRingSize = 130;
        public const int FramesPerTurn = 120;
        public const int TickInterval = 10;
        public const double HalfRingSize = 168;
        public const double HaloSize = 174;
        public const double GlowSize = 184;
        public const double ThinStroke = 8;
        public const double ThinStrokeWidth = 5.5;
        public const double ThickStroke = 8;
        public const double ThinLineScale = 2.7;
        public const double FrameRadius = 152.9;
        public const double ScaleFactor = 1.3;
        public const double InnerRingRadius = 147;
        public const double PairCount = 2;
        public const double SegmentCount = 16;
        public const double TailLength = 44;
        public const double GlowScale = 1.4;
        public const float StartAngle = -90f;

        public static double NormalizedSize(Size size)
        {
            double side = Math.Min(size.Width, size.Height);

            // Negative, zero, NaN and infinite sides all give 0; otherwise a 772×500 area gives
            // 500 / 386 ≈ 1.295.
            if (!(side > 0) || double.IsInfinity(side))
            {
                return 0;
            }

            return side / 386;
        }

        public static double ProgressFor(EtatDeLAnneau state, double progress)
        {
            // Only Chrono shows partial progress; Allume is always full and every other state is
            // empty.
            return state switch
            {
                EtatDeLAnneau.Chrono => Clamp01(progress),
                EtatDeLAnneau.Allume => 1,
                _ => 0,
            };
        }

        public static double Clamp01(double value)
        {
            return double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
        }

        public static float ToSweepAngle(double value)
        {
            // Example: 0.25 gives a 90 degree sweep; values past 1 stop at a full 360.
            return (float)(360 * Math.Clamp(value, 0, 1));
        }

        /// On compte depuis 12 heures, dans le sens des aiguilles.
        public static Point PointOnRing(double fraction, double radius)
        {
            double angle = (Math.PI * 2) * fraction;

            // Fraction 0.25 with radius 150 gives about (150, 0), three o'clock; 0.5 gives about
            // (0, 150), the bottom in y-down coordinates.
            return new Point(radius * Math.Sin(angle), -radius * Math.Cos(angle));
        }

        /// <returns>
        /// Le point au bout de la marque, ou rien quand l'anneau est plein ou vide.
        /// </returns>
        public static Point? PointOnRingOrNull(double fraction)
        {
            // The negated comparisons make NaN return null too, alongside 0 and below and 1 and
            // above.
            if (!(fraction > 0) || !(fraction < 1))
            {
                return null;
            }

            return PointOnRing(fraction, RingRadius);
        }

        public static bool IsTick(int index)
        {
            // Indices 0, 10 and 20 are ticks; negative multiples such as -10 are too, since their
            // remainder is 0.
            return index % TickInterval == 0;
        }

        public static bool IsInsideRing(Point point, double scale)
        {
            if (scale <= 0)
            {
                return false;
            }

            // The point is relative to the ring's centre and the boundary counts as inside: at
            // scale 1.3 the radius is 195, and (117, 156) lies exactly on it.
            double radius = RingRadius * scale;

            // Le carre plutot que la racine : on ne veut que savoir si le point est dedans.
            return (point.X * point.X) + (point.Y * point.Y) <= radius * radius;
        }
    }
}
