namespace Launcher;

/// <summary>
/// Les notes de version du manifeste, en lignes pour le joueur.
/// </summary>
public static class NoteFilter
{
    /// <summary>
    /// Une ligne par note : blancs et puces de liste retirés, lignes vides écartées.
    /// </summary>
    public static IReadOnlyList<string> SplitPlayerLines(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return Array.Empty<string>();
        }

        var lignes = new List<string>();
        foreach (var brute in notes.Split('\n'))
        {
            var ligne = brute.Trim();
            if (ligne.StartsWith("- ", StringComparison.Ordinal) || ligne.StartsWith("* ", StringComparison.Ordinal))
            {
                ligne = ligne[2..].TrimStart();
            }
            if (ligne.Length > 0)
            {
                lignes.Add(ligne);
            }
        }
        return lignes;
    }
}
