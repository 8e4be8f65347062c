/*
 * Decides which size to use while a size keeps changing. Outside a user gesture every request
 * applies at once. During one, a new size must stay unchanged for CoalesceWindow (100 ms) before
 * it replaces the applied size. Resolve makes that decision and Appliquer commits it, and an
 * optional timer prompts the caller to call Resolve again when the wait should end.
 */
using System;
using System.Threading;
using Resources;

namespace Localization
{
    /// <summary>
    /// Holds back size changes for a short while during a user gesture.
    /// </summary>
    public sealed class PlacedSize : IDisposable
    {
        public static readonly TimeSpan CoalesceWindow = TimeSpan.FromMilliseconds(100d);

        private readonly TimeProvider horloge;
        private readonly ITimer minuteur;
        private Dimensions tailleAppliquee;
        private Dimensions tailleEnAttente;
        private long debutAttente;

        public PlacedSize(TimeProvider horloge, Action rappel = null)
        {
            ArgumentNullException.ThrowIfNull(horloge, StringTable.CachedText1118());
            this.horloge = horloge;
            if (rappel != null)
            {
                // The timer is created disarmed, with an infinite due time, and only Resolve arms
                // it. Without a callback no timer exists.
                minuteur = horloge.CreateTimer(static etat => ((Action)etat).Invoke(), rappel, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        public bool GesteDuJoueur { get; set; }

        public int Compositions { get; private set; }

        public StretchInfo Resolve(Dimensions taille, bool forcer = false)
        {
            if (!taille.Valide)
            {
                return new StretchInfo(taille, false);
            }

            if (!tailleAppliquee.Valide || forcer || !GesteDuJoueur || taille == tailleAppliquee)
            {
                return Appliquer(taille);
            }

            // Only a different pending size restarts the wait. With 800x600 applied, a request for
            // 900x600 at t=0 starts it, a repeat at t=40 arms the timer for 60 ms, and a repeat at
            // t=100 applies it. A switch to 950x600 at t=60 would start the wait over.
            if (taille != tailleEnAttente)
            {
                tailleEnAttente = taille;
                debutAttente = horloge.GetTimestamp();
            }

            TimeSpan ecoule = horloge.GetElapsedTime(debutAttente);
            if (ecoule >= CoalesceWindow)
            {
                return Appliquer(taille);
            }

            minuteur?.Change(CoalesceWindow - ecoule, Timeout.InfiniteTimeSpan);
            // While waiting, the previously applied size is returned with Etiree set.
            return new StretchInfo(tailleAppliquee, true);
        }

        public void Dispose()
        {
            minuteur?.Dispose();
        }

        private StretchInfo Appliquer(Dimensions taille)
        {
            if (taille != tailleAppliquee)
            {
                tailleAppliquee = taille;
                Compositions++;
            }

            tailleEnAttente = taille;
            return new StretchInfo(taille, false);
        }
    }
}
