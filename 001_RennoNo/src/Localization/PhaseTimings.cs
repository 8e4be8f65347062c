/*
 * Holds marks taken at each startup step and builds a one-line summary of the gaps between them.
 * Enregistree and Compilation are shown as given and Prechauffe as its own duration. The other
 * phases are differences between consecutive marks, computed by Ecart and printed by Format.
 */
using System.Globalization;
using Resources;

namespace Localization
{
    public sealed record PhaseTimings(
        double? Enregistree,
        double? EcranAtteint,
        double? EcranPeint,
        double? Prechauffe,
        double? Presentee,
        double? Compilation)
    {
        public string BuildSummary()
        {
            string prechauffe = Prechauffe is double duree
                ? StringTable.WarmupPrefix() + Format(duree)
                : StringTable.NoWarmupText();

            // The per-phase breakdown needs both screen marks. If only Enregistree or Presentee is
            // missing, the section still prints, with the missing-duration text in those slots.
            string ecran = EcranAtteint.HasValue && EcranPeint.HasValue
                ? StringTable.ScreenPhasesPrefix() + Format(Ecart(Enregistree, EcranAtteint))
                    + StringTable.PaintPhaseLabel() + Format(Ecart(EcranAtteint, EcranPeint))
                    + StringTable.StringAt505() + prechauffe
                    + StringTable.PresentPhaseLabel() + Format(Ecart(EcranPeint, Presentee))
                : StringTable.NoScreenPhasesText();

            return StringTable.TimingsPrefix()
                + StringTable.RegisteredLabel() + Format(Enregistree)
                + StringTable.TotalLabel() + Format(Ecart(Enregistree, Presentee))
                + StringTable.CachedString68() + ecran
                + StringTable.StringSlot877()
                + StringTable.CompilationLabel()
                + Format(Compilation)
                + StringTable.TimingsSuffix();
        }

        private static double? Ecart(double? debut, double? fin)
        {
            // A gap exists only when both marks are present and the end is not earlier than the
            // start: 120 and 480 give 360, while 480 and 120 give null.
            if (debut is double depart && fin is double arrivee && arrivee >= depart)
            {
                return arrivee - depart;
            }

            return null;
        }

        private static string Format(double? duree)
        {
            // Null and negative values both print MissingDurationText.
            if (duree is double valeur && valeur >= 0d)
            {
                return valeur.ToString(StringTable.DurationFormat(), CultureInfo.InvariantCulture) + StringTable.MillisecondsSuffix();
            }

            return StringTable.MissingDurationText();
        }
    }
}
