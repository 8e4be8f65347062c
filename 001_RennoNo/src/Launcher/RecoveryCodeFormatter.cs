/*
 * Joins strings into one text with one numbered entry per line, in input order starting at 1; the
 * number format and separator come from StringTable.
 */
using System.Globalization;
using Resources;

namespace Launcher;

/// <summary>
/// Formatage PUR d'une liste de textes en lignes numérotées.
/// </summary>
public static class RecoveryCodeFormatter
{
    /// <summary>Textes dans l'ordre donné, numérotés à partir de 1, un par ligne.</summary>
    public static string Join(IReadOnlyList<string> jetons)
    {
        ArgumentNullException.ThrowIfNull(jetons);
        // Lines are separated by Environment.NewLine, so the output differs between platforms; an
        // empty list yields an empty string.
        return String.Join(Environment.NewLine, jetons.Select((jeton, index) =>
            (index + 1).ToString(StringTable.GetString3977(), CultureInfo.InvariantCulture) + StringTable.GetString3978() + jeton));
    }
}
