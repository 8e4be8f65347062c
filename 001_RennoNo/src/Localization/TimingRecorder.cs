using System;
using System.Diagnostics;

namespace Localization;

/// <summary>
/// Les jalons d'une visite, posés là où circule le travail du lecteur ; la première pose
/// l'emporte aux embranchements concurrents.
/// </summary>
public sealed class TimingRecorder
{
    private long? startTicks;
    private TimeSpan startTime;
    private long? firstFrameTicks;
    private long? presentStartTicks;
    private long? presentEndTicks;
    private double? presentDuration;
    private long? secondFrameTicks;
    private TimeSpan? secondFrameTime;
    private volatile bool awaitingScreen;

    /// <summary>
    /// Vaut vrai entre la fin du fenêtrage et la pose des couches ou la fin du brûlage.
    /// </summary>
    public bool AttendLEcran
    {
        get
        {
            return awaitingScreen;
        }
    }

    /// <summary>
    /// Pose le début de visite et son horodatage ; seule la première pose compte.
    /// </summary>
    /// <param name="ticks">L'arrivée de l'usager en ticks bruts, côté ouvreur.</param>
    /// <param name="instant">L'horodatage <c>TimeProvider</c> du même passage.</param>
    public void MarkStart(long ticks, TimeSpan instant)
    {
        lock (sync)
        {
            long? start;
            start = startTicks;

            if (!start.HasValue)
            {
                startTicks = ticks;
                startTime = instant;
            }
        }
    }

    /// <summary>
    /// Pose la fin du fenêtrage : première pose unique aux embranchements concurrents.
    /// </summary>
    /// <param name="ticks">L'instant du balayage des segments en ticks bruts.</param>
    public void MarkFirstFrame(long ticks)
    {
        lock (sync)
        {
            long? mark;
            mark = startTicks;

            if (mark.HasValue)
            {
                mark = firstFrameTicks;

                if (!mark.HasValue)
                {
                    mark = secondFrameTicks;

                    if (!mark.HasValue)
                    {
                        firstFrameTicks = ticks;
                        awaitingScreen = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pose la durée de décodage du verre, tant que la visite attend l'écran.
    /// </summary>
    public void MarkPresent(double duree)
    {
        lock (sync)
        {
            if (awaitingScreen)
            {
                presentDuration = duree;
            }
        }
    }

    /// <summary>
    /// Pose la réception et l'envoi du verre cuit sur l'interface, tant que la visite attend l'écran.
    /// </summary>
    public void MarkPresentPair(long reception, long envoi)
    {
        lock (sync)
        {
            if (awaitingScreen)
            {
                presentStartTicks = reception;
                presentEndTicks = envoi;
                awaitingScreen = false;
            }
        }
    }

    /// <summary>
    /// Pose la fin du brûlage : première pose unique aux embranchements concurrents.
    /// </summary>
    /// <param name="ticks">L'instant de la fin du brûlage en ticks bruts.</param>
    public void MarkSecondFrame(long ticks, TimeSpan instant)
    {
        lock (sync)
        {
            long? mark;
            mark = startTicks;

            if (mark.HasValue)
            {
                mark = secondFrameTicks;

                if (!mark.HasValue)
                {
                    secondFrameTicks = ticks;
                    secondFrameTime = instant;
                    awaitingScreen = false;
                }
            }
        }
    }

    /// <summary>
    /// Consigne les six séjours de la visite en millisecondes fractionnaires ; un séjour absent –
    /// jalon jamais atteint ou visite sans jalon – reste nul.
    /// </summary>
    public PhaseTimings Snapshot()
    {
        long? mark;

        lock (sync)
        {
            mark = startTicks;

            if (!mark.HasValue)
            {
                return new PhaseTimings(null, null, null, null, null, null);
            }

            var start = mark.Value;

            var dejaLite = ElapsedMilliseconds(firstFrameTicks, start);
            var decodage = ElapsedMilliseconds(presentStartTicks, start);
            var cuisson = ElapsedMilliseconds(presentEndTicks, start);
            var brulage = presentDuration;
            var image = ElapsedMilliseconds(secondFrameTicks, start);

            var second = secondFrameTime;

            double? animation;

            if (second is { } secondTime)
            {
                animation = (secondTime - startTime).TotalMilliseconds;
            }
            else
            {
                animation = null;
            }

            return new PhaseTimings(dejaLite, decodage, cuisson, brulage, image, animation);
        }
    }

    private readonly object sync = new();

    private static double? ElapsedMilliseconds(long? mark, long start)
    {
        long? value;
        value = mark;

        if (!value.HasValue)
        {
            return null;
        }

        var ticks = value.Value;

        return Stopwatch.GetElapsedTime(start, ticks).TotalMilliseconds;
    }
}
