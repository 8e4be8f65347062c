/*
 * Decides whether a folder path may be used, returning a PathAcceptance that carries either a
 * normalized path or a RefusalReason. ResolvePath normalizes the raw text, passes it through a
 * shortcut-resolving callback, normalizes the result again, then reads an InstallContext for it
 * and hands both to CheckLaunchPermission. NormalizePath accepts absolute slash-rooted paths or
 * Windows drive-letter paths and rebuilds them in one canonical form. CheckLaunchPermission runs
 * an ordered series of refusals where the first match wins, and its containment tests all go
 * through IsSameOrParentPath, a case-insensitive prefix comparison that only matches on separator
 * boundaries.
 */
namespace Launcher.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;
using Launcher;
using RennoNo.Services;

public static class PathValidator
{
   /// <summary>
   /// First folder names under a drive that IsSystemPath treats as system locations, compared
   /// case-insensitively.
   /// </summary>
   private static readonly string[] ReservedRootFolders;
   /// <summary>
   /// Any of these characters anywhere in a Windows segment makes the segment invalid.
   /// </summary>
   private static readonly System.Buffers.SearchValues<char> ForbiddenChars;
   /// <summary>
   /// A Windows segment is refused when its part before the first dot, with trailing spaces
   /// trimmed, equals one of these, ignoring case.
   /// </summary>
   private static readonly string[] ReservedNames;
   /// <summary>
   /// Normalized paths longer than this are refused with TropLong.
   /// </summary>
   public const int MaxPathLength = 100;
    static PathValidator()
    {
        ReservedRootFolders =
        [
            StringTable.pJ(), StringTable.pj(), StringTable.pK(), StringTable.pk(),
            StringTable.pL(), StringTable.pl(), StringTable.pM()
        ];
        ForbiddenChars = System.Buffers.SearchValues.Create(StringTable.pm());
        ReservedNames =
        [
            StringTable.pN(), StringTable.pn(), StringTable.pO(), StringTable.po(), StringTable.pP(), StringTable.pp(), StringTable.pQ(), StringTable.pq(),
            StringTable.pR(), StringTable.pr(), StringTable.pS(), StringTable.ps(), StringTable.pT(), StringTable.pt(), StringTable.pU(), StringTable.pu(),
            StringTable.pV(), StringTable.pv(), StringTable.pW(), StringTable.pw(), StringTable.pX(), StringTable.px(), StringTable.pY(), StringTable.py(),
            StringTable.pZ(), StringTable.pz(), StringTable.QA(), StringTable.Qa(), StringTable.QB(), StringTable.Qb()
        ];
    }
    /// <summary>
    /// Refusals from the first normalization are returned unchanged; afterwards the only refusal
    /// produced here is Illisible, and every other decision is left to CheckLaunchPermission.
    /// </summary>
    public static PathAcceptance ResolvePath(
        string? brut,
        bool cheminsWindows,
        System.Func<string, string?> resoudreRaccourci,
        System.Func<string, InstallContext?> lireCapacites)
    {
        System.ArgumentNullException.ThrowIfNull(resoudreRaccourci, StringTable.pe());
        System.ArgumentNullException.ThrowIfNull(lireCapacites, StringTable.pF());
        PathAcceptance passage1 = NormalizePath(brut, cheminsWindows);
        if (!passage1.Accepte)
        {
            return passage1;
        }
        string racine;
        try
        {
            // Normalizing the resolved target again means a shortcut pointing at an unacceptable
            // path yields a null Chemin, which becomes empty and is refused below; a null from the
            // callback takes the same route.
            racine = NormalizePath(resoudreRaccourci(passage1.Chemin!)
                     ?? string.Empty, cheminsWindows).Chemin
                   ?? string.Empty;
        }
        catch (Exception exception)
            when (exception is System.IO.IOException
                                      or System.ArgumentException
                                      or System.NotSupportedException
                                      or System.Security.SecurityException)
        {
            // Only these exception kinds from the callback are turned into a refusal; any other
            // exception propagates to the caller.
            racine = string.Empty;
        }
        if (racine.Length == 0)
        {
            return new PathAcceptance(null, RefusalReason.Create(MotifDeRefus.Illisible, []));
        }
        // A null context is not caught here; CheckLaunchPermission throws ArgumentNullException
        // for it.
        return CheckLaunchPermission(racine, lireCapacites(racine)!);
    }

    public static PathAcceptance NormalizePath(string? brut, bool cheminsWindows)
    {
        PathAcceptance refus = new(null, RefusalReason.Create(MotifDeRefus.Illisible, []));
        // Any character below space, i.e. a control character, makes the whole input unreadable.
        if (string.IsNullOrEmpty(brut) || brut.Any(static c => c < ' '))
        {
            return refus;
        }
        if (!cheminsWindows)
        {
            if (brut[0] != '/')
            {
                return refus;
            }
            // Index 0 is the empty piece before the leading slash, so the loop starts at 1;
            // "/a/b/" splits to "", "a", "b", "" and yields "a/b" behind the prefix.
            string[] segsLinux = brut.Split('/');
            List<string> arrivee = new();
            for (int i = 1; i < segsLinux.Length; i++)
            {
                string seg = segsLinux[i];
                // Only a final empty piece (a trailing slash) is tolerated; an empty piece
                // elsewhere means a doubled separator and is refused.
                if (seg.Length == 0 && i == segsLinux.Length - 1)
                {
                    continue;
                }
                if (seg.Length == 0 || seg == StringTable.CachedString17() || seg == StringTable.lP())
                {
                    return refus;
                }
                arrivee.Add(seg);
            }
            return new PathAcceptance(StringTable.StringSlot1023() + string.Join('/', arrivee), null);
        }
        // Forward slashes are converted so both separator styles are accepted on Windows.
        string cheminW = brut.Replace('/', '\\');
        if (cheminW.StartsWith(StringTable.pf(), System.StringComparison.Ordinal)
            || cheminW.StartsWith(StringTable.pG(), System.StringComparison.Ordinal)
            || cheminW.StartsWith(StringTable.Pt(), System.StringComparison.Ordinal))
        {
            return refus;
        }
        // Checked after the three unreadable prefixes, so this prefix is refused as a network path
        // rather than as unreadable.
        if (cheminW.StartsWith(StringTable.Mi(), System.StringComparison.Ordinal))
        {
            return new PathAcceptance(null, RefusalReason.Create(MotifDeRefus.Reseau, []));
        }
        // Requires a drive letter, a colon and a backslash, e.g. "c:\Games"; "c:Games" or "\Games"
        // is refused.
        if (cheminW.Length < 3 || !char.IsAsciiLetter(cheminW[0])
            || cheminW[1] != ':' || cheminW[2] != '\\')
        {
            return refus;
        }
        // "c:/Dir/" becomes "c:\Dir\", its tail splits to "Dir" and an empty piece, the empty
        // piece is skipped, and the result is "C" plus the separator string plus "Dir".
        string[] segsWin = cheminW[3..].Split('\\');
        List<string> dossiers = new();
        for (int i = 0; i < segsWin.Length; i++)
        {
            string seg = segsWin[i];
            if (seg.Length == 0 && i == segsWin.Length - 1)
            {
                continue;
            }
            if (!IsValidSegment(seg))
            {
                return refus;
            }
            dossiers.Add(seg);
        }
        // The drive letter is uppercased so equal paths normalize to the same text.
        char lettre = char.ToUpperInvariant(cheminW[0]);
        string racine = string.Concat(
            lettre.ToString(), StringTable.pg(), string.Join('\\', dossiers));
        return new PathAcceptance(racine, null);
    }

    private static bool IsValidSegment(string seg)
    {
        if (seg.Length == 0 || seg == StringTable.CachedString17() || seg == StringTable.lP())
        {
            return false;
        }
        // Trailing spaces or dots are refused, as they would make distinct inputs refer to one
        // folder.
        if (seg.EndsWith(' ') || seg.EndsWith('.'))
        {
            return false;
        }
        if (seg.AsSpan().IndexOfAny(ForbiddenChars) >= 0)
        {
            return false;
        }
        // A tilde followed by a digit anywhere is refused, so "ABCDEF~1" fails while "A~B" passes.
        for (int i = 0; i + 1 < seg.Length; i++)
        {
            if (seg[i] == '~' && char.IsAsciiDigit(seg[i + 1]))
            {
                return false;
            }
        }
        int point = seg.IndexOf('.');
        // For "name .txt" the compared prefix is "name", so adding an extension or spaces does not
        // get round a reserved name.
        string prefixe = (point >= 0 ? seg[..point] : seg).TrimEnd(' ');
        return !ReservedNames.Contains(prefixe, System.StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the reason, so reordering them
    /// changes which refusal a user sees; every refusal still carries the given path.
    /// </summary>
    public static PathAcceptance CheckLaunchPermission(string? racine, InstallContext capacites)
    {
        System.Func<MotifDeRefus, string[], PathAcceptance> refuser =
            (motif, arguments) => new PathAcceptance(racine, RefusalReason.Create(motif, arguments));
        System.ArgumentNullException.ThrowIfNull(capacites, StringTable.pH());
        char sep = capacites.CheminsWindows ? '\\' : '/';
        // The path is validated again here because this public method can be called without going
        // through ResolvePath.
        if (!NormalizePath(racine, capacites.CheminsWindows).Accepte)
        {
            return refuser(MotifDeRefus.Illisible, []);
        }
        if (capacites.Eleve)
        {
            return refuser(MotifDeRefus.Admin, []);
        }
        // Only fixed drives continue; unknown drive types are refused with the generic Lecteur
        // reason.
        switch (capacites.Lecteur)
        {
            case TypeDeLecteur.Reseau:
                return refuser(MotifDeRefus.Reseau, []);
            case TypeDeLecteur.Amovible:
                return refuser(MotifDeRefus.Amovible, []);
            case TypeDeLecteur.Fixe:
                break;
            default:
                return refuser(MotifDeRefus.Lecteur, []);
        }
        if (capacites.FormatDuLecteur == null || capacites.LecteurSubstitue)
        {
            return refuser(MotifDeRefus.Lecteur, []);
        }
        // The drive format must equal one of two StringTable values, ignoring case; the refusal
        // passes the actual format as an argument.
        if (!string.Equals(capacites.FormatDuLecteur, StringTable.ph(), System.StringComparison.OrdinalIgnoreCase)
            && !string.Equals(capacites.FormatDuLecteur, StringTable.pI(), System.StringComparison.OrdinalIgnoreCase))
        {
            return refuser(MotifDeRefus.Format, [capacites.FormatDuLecteur]);
        }
        if (capacites.PointDeReparse != null)
        {
            return refuser(MotifDeRefus.Lien, []);
        }
        if (IsSystemPath(racine!, capacites, sep))
        {
            return refuser(MotifDeRefus.Systeme, []);
        }
        if (capacites.DossiersSynchronises.Any(d => IsSameOrParentPath(racine!, d, sep)))
        {
            return refuser(MotifDeRefus.Synchronise, []);
        }
        // Refused when the executable's folder lies at or under the path, or when the path and any
        // launcher folder contain one another in either direction.
        if ((capacites.DossierDeLExecutable != null
                && IsSameOrParentPath(capacites.DossierDeLExecutable, racine!, sep))
            || capacites.DossiersDuLauncher.Any(d => IsSameOrParentPath(racine!, d, sep) || IsSameOrParentPath(d, racine!, sep)))
        {
            return refuser(MotifDeRefus.Launcher, []);
        }
        // An existing root that contains, or is contained by, the path makes it count as already
        // present.
        if (capacites.RacineActuelle is string actuelle
            && (IsSameOrParentPath(racine!, actuelle, sep) || IsSameOrParentPath(actuelle, racine!, sep)))
        {
            return refuser(MotifDeRefus.DejaLa, []);
        }
        if (capacites.TemoinAuDessus)
        {
            return refuser(MotifDeRefus.DejaLa, []);
        }
        if (racine!.Length > MaxPathLength)
        {
            // The single argument is MaxPathLength minus one minus the length of a StringTable
            // value, formatted with the invariant culture.
            return refuser(MotifDeRefus.TropLong,
                           [(MaxPathLength - 1 - StringTable.CachedString76().Length).ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }
        return new PathAcceptance(racine, null);
    }
    /// <summary>
    /// The profiles folder and anything under it count as system locations unless the path is
    /// inside this account's own profile.
    /// </summary>
    private static bool IsSystemPath(string racine, InstallContext capacites, char sep)
    {
        if (capacites.DossiersSysteme.Any(d => IsSameOrParentPath(racine, d, sep)))
        {
            return true;
        }
        bool sousProfil = capacites.ProfilDeCeCompte is { } profil
            && IsSameOrParentPath(racine, profil, sep);
        if (capacites.DossierDesProfils is { } profils && IsSameOrParentPath(racine, profils, sep)
            && !sousProfil)
        {
            return true;
        }
        if (!capacites.CheminsWindows)
        {
            return false;
        }
        // The first three characters are the drive prefix, so "C:\Apps\Game" gives "Apps"; a bare
        // drive root gives an empty name.
        string premier = (racine.Length <= 3 ? string.Empty : racine[3..])
            .Split('\\')[0];
        return ReservedRootFolders.Contains(premier, System.StringComparer.OrdinalIgnoreCase)
            || (string.Equals(premier, StringTable.pi(), System.StringComparison.OrdinalIgnoreCase)
                && !sousProfil);
    }
    /// <summary>
    /// Appending the separator before the prefix test stops "C:\GamesX" from matching "C:\Games",
    /// while "C:\Games\X" matches; an empty container never matches.
    /// </summary>
    public static bool IsSameOrParentPath(string racine, string conteneur, char sep)
    {
        System.ArgumentNullException.ThrowIfNull(racine, StringTable.Mc());
        System.ArgumentNullException.ThrowIfNull(conteneur, StringTable.StringSlot897());
        string racineNormalisee = NormalizeSeparators(racine, sep), conteneurNormalise = NormalizeSeparators(conteneur, sep);
        if (conteneurNormalise.Length == 0)
        {
            return false;
        }
        return string.Equals(racineNormalisee, conteneurNormalise, System.StringComparison.OrdinalIgnoreCase)
            || racineNormalisee.StartsWith(conteneurNormalise.EndsWith(sep) ? conteneurNormalise : conteneurNormalise + sep,
                           System.StringComparison.OrdinalIgnoreCase);
    }
    private static string NormalizeSeparators(string chemin, char sep) =>
        RogneLesSeparateurs(sep == '\\' ? chemin.Replace('/', '\\') : chemin, sep);
    /// <summary>
    /// Trailing separators are removed one at a time but a one-character root and a drive root like
    /// "C:\" are kept, so "C:\Dir\\" becomes "C:\Dir" and "C:\" stays as is.
    /// </summary>
    private static string RogneLesSeparateurs(string chemin, char sep)
    {
        string resultat = chemin;
        while (resultat.Length > 1 && resultat.EndsWith(sep)
            && !(sep == '\\' && resultat.Length == 3 && resultat[1] == ':'))
        {
            resultat = resultat[..^1];
        }
        return resultat;
    }
}
