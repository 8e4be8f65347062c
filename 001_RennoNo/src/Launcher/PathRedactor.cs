/*
 * Masks personal paths and identifying tokens in text before it is written. RedactPaths first
 * replaces the literal game folder and the user profile path, ignoring case, then runs a fixed
 * chain of regular expressions, each applied to the output of the one before, so earlier
 * replacements decide what later patterns can still match. Redact takes the game folder from a
 * static field that any thread may set. If any pattern exceeds its time limit, the whole text
 * becomes the masked label.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using RennoNo.Services;

namespace Launcher;

/// <summary>
/// Caviarde les chemins personnels et les identifiants sensibles d'un texte.
/// </summary>
/// <remarks>
/// Les traces produites par le lanceur peuvent atterrir dans des fichiers
/// partageables. Avant écriture, on masque donc le dossier du jeu, le dossier
/// du profil et les jetons reconnus par les expressions de masquage.
/// </remarks>
public static class PathRedactor
{
    /// <summary>
    /// Label that replaces masked tokens and the profile path, and that is returned alone when a
    /// regex times out.
    /// </summary>
    private const string Etiquette_masquee = "[masqué]";

    /// <summary>
    /// Token length at which Evaluateur masks a token holding both uppercase and lowercase letters,
    /// even with no digit.
    /// </summary>
    private const int Longueur_hachage = 43;
    /// <summary>
    /// Backing field for DossierDuJeuChoisi; while it is null, Redact skips the literal game-folder
    /// replacement.
    /// </summary>
    private static string? _dossiersDuJeuChoisi;

    /// <summary>Étiquette qui remplace le dossier du jeu.</summary>
    public const string GameFolderPlaceholder = "<dossier du jeu>";

    /// <summary>
    /// Limite de patience des expressions de masquage.
    /// </summary>
    private static readonly TimeSpan Limite_patience = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// All ten expressions share the 250 ms limit; their patterns come from DonneesMasquees and are
    /// built once, when the type is first used.
    /// </summary>
    private static readonly Regex DonneesDuLauncher = new(
        DonneesMasquees.DonneesDuLauncher,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex AdressesIp = new(
        DonneesMasquees.AdressesIp,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex CheminsUtilisateurs = new(
        DonneesMasquees.CheminsUtilisateurs,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex UncHotes = new(
        DonneesMasquees.UncHotes,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex HotesDesAdresses = new(
        DonneesMasquees.HotesDesAdresses,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex DomainesNus = new(
        DonneesMasquees.DomainesNus,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex VariablesEnvironnement = new(
        DonneesMasquees.VariablesEnvironnement,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex GeneriqueJeton = new(
        DonneesMasquees.GeneriqueJeton,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex JetonsDomainesComptes = new(
        DonneesMasquees.JetonsDomainesComptes,
        RegexOptions.CultureInvariant,
        Limite_patience);

    private static readonly Regex SidDeCompte = new(
        DonneesMasquees.SidDeCompte,
        RegexOptions.CultureInvariant,
        Limite_patience);

    public static string DossierDuJeuChoisi
    {
        // Volatile read and write let a folder set on one thread be seen by a Redact call on
        // another thread without a lock.
        get => Volatile.Read(ref _dossiersDuJeuChoisi);
        set => Volatile.Write(ref _dossiersDuJeuChoisi, value);
    }

    /// <summary>Masque un texte avec le dossier du jeu choisi.</summary>
    public static string Redact(string? texte)
    {
        return RedactPaths(texte, DossierDuJeuChoisi);
    }

    /// <summary>Masque avec un dossier du jeu fourni par l'appelant.</summary>
    public static string RedactPaths(string? texte, string? dossierDuJeu)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return string.Empty;
        }

        try
        {
            var resultat = MasquerJeuEtProfil(texte, dossierDuJeu);
            // These matches become the game-folder label, not the masked label.
            resultat = DonneesDuLauncher.Replace(resultat, GameFolderPlaceholder);
            resultat = JetonsDomainesComptes.Replace(resultat, Etiquette_masquee);
            resultat = AdressesIp.Replace(resultat, Etiquette_masquee);
            resultat = SidDeCompte.Replace(resultat, Etiquette_masquee);
            // The evaluator keeps the named prefixe group when it matched and masks only what
            // follows it.
            resultat = HotesDesAdresses.Replace(
                resultat, m => (m.Groups["prefixe"].Success ? m.Groups["prefixe"].Value : string.Empty) + Etiquette_masquee);
            resultat = DomainesNus.Replace(
                resultat, m => (m.Groups["prefixe"].Success ? m.Groups["prefixe"].Value : string.Empty) + Etiquette_masquee);
            resultat = CheminsUtilisateurs.Replace(resultat, GameFolderPlaceholder);
            resultat = UncHotes.Replace(resultat, Etiquette_masquee);
            // Each candidate token goes to Evaluateur, which masks it or returns it unchanged.
            resultat = GeneriqueJeton.Replace(resultat, Evaluateur);
            resultat = VariablesEnvironnement.Replace(resultat, Etiquette_masquee);
            return resultat;
        }
        catch (RegexMatchTimeoutException)
        {
            // The partly masked result is dropped, so a timeout yields the label and none of the
            // input.
            return Etiquette_masquee;
        }
    }

    private static string MasquerJeuEtProfil(string texte, string? dossierDuJeu)
    {
        // Le dossier du jeu d'abord : il surmonte les jetons communs du poste.
        string resultat;

        // A folder of three characters or fewer, such as the drive root C:\, is not replaced, so a
        // short prefix cannot mask unrelated text.
        if (string.IsNullOrEmpty(dossierDuJeu) is false && dossierDuJeu.Length > 3)
        {
            resultat = dossierDuJeu;
            texte = texte.Replace(
                resultat,
                GameFolderPlaceholder,
                StringComparison.OrdinalIgnoreCase);
        }

        // Profil de l'utilisateur après les préfixes prioritaires.
        if (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } profil)
        {
            // This runs after the game folder on purpose: when the game folder lies under the
            // profile, replacing the profile first would break the longer literal. Only the
            // profile prefix would be masked, leaving the rest of the game path visible.
            texte = texte.Replace(
                profil, Etiquette_masquee, StringComparison.OrdinalIgnoreCase);
        }

        return texte;
    }

    private static string Evaluateur(Match masque)
    {
        var jeton = masque.Value;
        var chiffre = false;
        var lettre = false;
        var majuscule = false;
        var minuscule = false;
        var hexadecimal = true;

        foreach (var caractere in jeton)
        {
            chiffre |= char.IsAsciiDigit(caractere);
            lettre |= char.IsAsciiLetter(caractere);
            majuscule |= char.IsAsciiLetterUpper(caractere);
            minuscule |= char.IsAsciiLetterLower(caractere);
            // Starts true and turns false at the first non-hex character, so it stays true only
            // when every character is a hex digit.
            hexadecimal &= char.IsAsciiHexDigit(caractere);
        }

        var empreinte = jeton.Length is Longueur_hachage && majuscule && minuscule;
        // Worked cases: "a1b2" has a digit and a letter but is all hex, so it is kept. "a1g2"
        // contains g, so it is masked. A 43-character token mixing cases is masked even without a
        // digit.
        var suspect = (chiffre && lettre && !hexadecimal) || empreinte;
        return suspect ? Etiquette_masquee : jeton;
    }
}
