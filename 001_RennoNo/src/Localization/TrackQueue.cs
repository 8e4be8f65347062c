/*
 * A round-robin playlist of distinct tracks that can drop tracks and still keep its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Launcher.Core;
using Resources;

namespace Localization
{
    public sealed class TrackQueue
    {
        private readonly List<TrackRef> tracks;
        private int position;
        public IReadOnlyList<TrackRef> Morceaux => tracks;

        public TrackQueue(IEnumerable<TrackRef> morceaux)
        {
            ArgumentNullException.ThrowIfNull(morceaux, StringTable.TracksParamName());
            // Duplicates are removed by TrackRef equality, and the first occurrences keep their
            // order.
            tracks = morceaux.Distinct().ToList();
        }

        public TrackRef? Next()
        {
            if (tracks.Count == 0)
            {
                return null;
            }
            TrackRef result = tracks[position];
            // With three tracks, position 2 returns the third track and wraps position to 0.
            position = (position + 1) % tracks.Count;
            return result;
        }

        public void Remove(TrackRef track)
        {
            int index = tracks.IndexOf(track);
            if (index >= 0)
            {
                tracks.RemoveAt(index);
                if (tracks.Count == 0)
                {
                    position = 0;
                    return;
                }
                // Removing a track before the cursor moves the cursor back, so the same track
                // stays next: with A, B, C and position 2, removing A leaves position 1, which is
                // still C. Removing the track at the cursor makes the following one next, and the
                // modulo wraps to the start when it was the last entry.
                if (index < position)
                {
                    position--;
                }
                position %= tracks.Count;
            }
        }
    }
}
