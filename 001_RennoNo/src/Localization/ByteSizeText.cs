namespace Localization;

/// <summary>
/// Taille en octets rendue lisible dans la langue courante.
/// </summary>
public static class ByteSizeText
{
    /// <summary>
    /// Met la taille à l'échelle du milliard, du million ou du millier, sinon la rend telle quelle.
    /// </summary>
    public static string Format(long taille)
    {
        if (taille >= 1000000000L)
        {
            return Localizer.TranslateFormat(Resources.StringTable.yA(), new object[] { taille / 1e9 });
        }

        if (taille >= 1000000L)
        {
            return Localizer.TranslateFormat(Resources.StringTable.yB(), new object[] { taille / 1e6 });
        }

        if (taille >= 1000L)
        {
            return Localizer.TranslateFormat(Resources.StringTable.yC(), new object[] { taille / 1000d });
        }

        return Localizer.TranslateFormat(Resources.StringTable.yD(), new object[] { taille });
    }
}
