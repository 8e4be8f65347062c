/*
 * Builds the music log lines from StringTable fragments and writes them to the current Logger.
 * Ordinary events go out as Info, while track errors, exhaustion and lost sound go out as Warning.
 * Positions are given in samples and shown in seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Launcher;
using Launcher.Core;
using Resources;

namespace Localization;

public static class MusicLog
{
    private static Logger Current => Logger.Courant;

    /// <summary>
    /// An empty list logs a single message and returns. Otherwise the titles are joined into one
    /// line. The mode shows on or off, unless there is no engine, in which case the engine label
    /// replaces it.
    /// </summary>
    public static void LogPlaylist(IReadOnlyList<TrackRef> morceaux, bool allumee, bool moteur)
    {
        ArgumentNullException.ThrowIfNull(morceaux, StringTable.TracksParamName());
        if (morceaux.Count == 0)
        {
            Current.Info(StringTable.NoTracksMessage());
            return;
        }
        string titles = string.Join(StringTable.StringSlot878(), morceaux.Select((TrackRef track) => StringTable.StringSlot900() + track.Titre + StringTable.GetString4092()));
        string mode = (allumee ? StringTable.ActiveText() : StringTable.OffLabel());
        if (!moteur)
        {
            mode = StringTable.NoEngineLabel();
        }
        Current.Info(StringTable.PlaylistPrefix() + morceaux.Count + StringTable.PlaylistTracksInfix() + titles + StringTable.PlaylistStateInfix() + mode + StringTable.CachedString17());
    }

    public static void LogTrackStarted(TrackRef morceau, long position)
    {
        // Because of morceau?.Titre, a null track logs with an empty title instead of throwing.
        Current.Info(StringTable.MusicLogPrefix() + morceau?.Titre + StringTable.TrackStartedInfix() + FormatPosition(position) + StringTable.PositionSuffix());
    }

    public static void LogCrossfade(TrackRef morceau, long position)
    {
        Current.Info(StringTable.CrossfadePrefix() + morceau?.Titre + StringTable.CrossfadeInfix() + FormatPosition(position) + StringTable.PositionSuffix());
    }

    public static void LogTrackError(TrackRef morceau, Exception exception)
    {
        Current.Warning(StringTable.MusicLogPrefix() + morceau?.Titre + StringTable.TrackErrorSuffix(), exception);
    }

    public static void LogStopped()
    {
        Current.Warning(StringTable.MusicExhaustedMessage(), null);
    }

    public static void LogError(Exception exception)
    {
        Current.Warning(StringTable.SoundLostMessage(), exception);
    }

    public static void LogElapsed(TimeSpan tempsOuverture)
    {
        Current.Info(string.Format(CultureInfo.InvariantCulture, StringTable.OpenedInFormat(), tempsOuverture.TotalMilliseconds));
    }

    public static void LogDisabled()
    {
        Current.Info(StringTable.GameMutedMessage());
    }

    /// <summary>
    /// A null report throws. The elapsed time is how long CloseSession spent closing the output and
    /// the mixer.
    /// </summary>
    public static void LogStatistics(PlaybackReport synthese, TimeSpan tempsADistance)
    {
        ArgumentNullException.ThrowIfNull(synthese, StringTable.ReportParamName());
        Current.Info(string.Format(CultureInfo.InvariantCulture, StringTable.StatisticsFormat(), synthese.Morceaux, synthese.Enchainements, synthese.SecondesRendues, synthese.MillisecondesParSeconde, synthese.LectureLaPlusLente, tempsADistance.TotalMilliseconds));
    }

    private static string FormatPosition(long position)
    {
        // Positions count samples at 48000 per second, so 96000 becomes 2.0 seconds and 72000
        // becomes 1.5.
        return string.Format(CultureInfo.InvariantCulture, StringTable.PositionFormat(), (double)position / AudioConstants.SampleRate);
    }
}
