/*
 * Turns an estimated wait in seconds into localized text, rounding up to five-second steps up to
 * 55 seconds, then to whole minutes, split into hours and minutes from 60 minutes on.
 */
namespace Localization;

/// <summary>Formate les durées d’attente affichées.</summary>
public static class DurationFormatter
{
    /// <summary>Rend une durée estimée en secondes en texte localisé.</summary>
    public static string FormatDuration(double secondesEstimees)
    {
        if (!double.IsFinite(secondesEstimees) || secondesEstimees < 0d)
        {
            // NaN, infinite or negative estimates yield empty text.
            return string.Empty;
        }

        if (secondesEstimees <= 55d)
        {
            // 12.3 s rounds up to 15; zero gives 5.
            var paliers = Math.Max(5, (int)Math.Ceiling(secondesEstimees / 5d) * 5);
            return Localizer.TranslateFormat(Resources.StringTable.WaitSecondsFormat(), new object[] { paliers });
        }

        // 3700 s gives 62 minutes, shown as 1 hour 2 minutes.
        var minutes = (long)Math.Ceiling(secondesEstimees / 60d);
        return minutes >= 60
            ? Localizer.TranslateFormat(Resources.StringTable.WaitHoursFormat(), new object[] { minutes / 60, minutes % 60 })
            : Localizer.TranslateFormat(Resources.StringTable.WaitMinutesFormat(), new object[] { minutes });
    }
}
