/*
 * Holds the figures gathered about the opening screen's first frames and turns them into one line
 * of invariant-culture text.
 */
using System;
using System.Globalization;
using Resources;

namespace Localization
{
    public sealed record OpeningReport(
        double? PremiereImage,
        double? DepuisLeDemarrage,
        int ImagesNoires,
        int ImagesPeintes,
        int ImagesAttendues,
        double PlusLongEcart,
        string Issue)
    {
        /// <summary>
        /// This value is never negative: 90 expected and 84 painted gives 6 skipped, while 95
        /// painted gives 0.
        /// </summary>
        public int ImagesSautees => Math.Max(0, ImagesAttendues - ImagesPeintes);

        public static int ToFrames(double secondes)
        {
            // Counts frames at 30 per second, with negative times counted as zero; for example,
            // 1.5 s gives 45 frames.
            return (int)Math.Round(Math.Max(0d, secondes) * 30d);
        }

        public string BuildReport()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            string premiere = StringTable.NoFirstFrameText();
            // The first-frame text is used only when PremiereImage is known, and its since-start
            // part only when DepuisLeDemarrage is also known; otherwise NoFirstFrameText stands.
            if (PremiereImage is double image)
            {
                string depuis = DepuisLeDemarrage is double demarrage
                    ? StringTable.CachedString68() + demarrage.ToString(StringTable.DurationFormat(), culture) + StringTable.SinceStartSuffix()
                    : string.Empty;
                premiere = StringTable.FirstFramePrefix() + image.ToString(StringTable.DurationFormat(), culture) + StringTable.FirstFrameInfix() + depuis;
            }

            return StringTable.ReportPrefix() + premiere
                + StringTable.StringSlot878() + ImagesNoires.ToString(culture)
                + StringTable.IssueLabel() + Issue
                + StringTable.StringSlot937() + ImagesPeintes.ToString(culture)
                + StringTable.ExpectedFramesLabel() + ImagesAttendues.ToString(culture)
                + StringTable.CachedString68() + ImagesSautees.ToString(culture)
                + StringTable.LongestGapLabel() + PlusLongEcart.ToString(StringTable.DurationFormat(), culture)
                + StringTable.ReportSuffix();
        }
    }
}
