namespace Launcher;

/// <summary>
/// Les expressions de masquage de <see cref="PathRedactor"/> : ce qui, dans une trace, désigne le poste,
/// le réseau ou le compte du joueur. Les groupes <c>prefixe</c> gardent ce qui précède la partie masquée.
/// </summary>
internal static class DonneesMasquees
{
    /// <summary>Les dossiers de données du launcher sous un profil (Windows, Linux, macOS).</summary>
    public const string DonneesDuLauncher =
        @"(?i)(?:[A-Z]:\\Users\\[^\\/:*?""<>|\r\n]+\\AppData\\(?:Local|Roaming)\\RennoNo|/home/[^/\s]+/\.local/share/RennoNo|/Users/[^/\s]+/Library/Application Support/RennoNo)";

    /// <summary>Une adresse IPv4, ou IPv6 complète.</summary>
    public const string AdressesIp =
        @"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b|\b(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}\b";

    /// <summary>Un dossier de profil, quel que soit le poste d'où vient la trace.</summary>
    public const string CheminsUtilisateurs =
        @"(?i)(?:[A-Z]:\\Users\\[^\\/:*?""<>|\r\n]+|/home/[^/\s""']+|/Users/[^/\s""']+)";

    /// <summary>L'hôte d'un chemin réseau (<c>\\hote\partage</c>).</summary>
    public const string UncHotes = @"\\\\[^\\/\s""']+";

    /// <summary>L'hôte d'une adresse web : le schéma reste.</summary>
    public const string HotesDesAdresses = @"(?i)(?<prefixe>\b(?:https?|wss?|ftp)://)[^/\s:?#""']+";

    /// <summary>Un nom d'hôte de réseau local, hors de toute adresse.</summary>
    public const string DomainesNus =
        @"(?i)(?<prefixe>^|[\s(""'=])[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)*\.(?:local|lan|corp|internal|home|intranet)\b";

    /// <summary>Le nom du compte ou du poste tel que l'environnement le donne.</summary>
    public const string VariablesEnvironnement =
        @"\b(?:USERNAME|USER|LOGNAME|USERDOMAIN|COMPUTERNAME|HOSTNAME)=[^\s;,""']+";

    /// <summary>Un mot assez long pour être un jeton ; l'évaluateur décide s'il en est un.</summary>
    public const string GeneriqueJeton = @"(?<![A-Za-z0-9_-])[A-Za-z0-9_-]{16,}(?![A-Za-z0-9_-])";

    /// <summary>Un courriel ou un compte de domaine (<c>DOMAINE\compte</c>).</summary>
    public const string JetonsDomainesComptes =
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}|\b[A-Z][A-Z0-9-]{1,14}\\[A-Za-z][A-Za-z0-9._-]{0,19}(?![\\A-Za-z0-9._-])";

    /// <summary>L'identifiant de sécurité d'un compte Windows, tel qu'il nomme les racines DPAPI.</summary>
    public const string SidDeCompte = @"\bS-1-5-21(?:-\d+){1,4}\b";
}
