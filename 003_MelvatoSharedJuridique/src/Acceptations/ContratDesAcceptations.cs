using System.Collections.Concurrent;

namespace Melvato.Shared.Juridique.Acceptations;

/// <summary>
/// La voie ouverte, son corps JSON et le jugement d'une demande. Le Launcher importe cette même
/// assemblée : les codes et les champs ne se retapent pas des deux côtés.
/// </summary>
public static class ContratDesAcceptations
{
    /// <summary>
    /// Le chemin de la voie ouverte. Figé : des Launchers déjà livrés l'appellent.
    /// </summary>
    public const string Route = "/auth/acceptations";

    /// <summary>Le paramètre de langue : il choisit la langue où le client <em>lit</em>, pas ce qu'il accepte.</summary>
    public const string ParametreLangue = "langue";

    /// <summary>Le nom du canal du Launcher.</summary>
    public const string CanalLauncher = "launcher";

    /// <summary>
    /// Longueur maximale de la version du Launcher. Une version se lit en quelques caractères :
    /// au-delà, la demande est refusée.
    /// </summary>
    public const int VersionDuLauncherLongueurMaximale = 32;

    /// <summary>Le document n'est pas un document à accepter au compte.</summary>
    public const string CodeDocumentRefuse = "document_refuse";

    /// <summary>La version ne correspond pas à celle en vigueur.</summary>
    public const string CodeVersionPasEnVigueur = "version_pas_en_vigueur";

    /// <summary>La langue n'est pas une des langues publiées pour cette version.</summary>
    public const string CodeLangueInconnue = "langue_inconnue";

    /// <summary>
    /// L'empreinte n'est pas celle du texte que le serveur publie en cette langue. C'est la preuve que
    /// ce qui s'accepte est bien LE texte : un intitulé falsifié ne passe pas ce contrôle.
    /// </summary>
    public const string CodeEmpreinteDifferente = "empreinte_differente";

    /// <summary>
    /// Les écarts n'ont pas été acceptés pour un document qui l'exige (<see cref="ExigeLesEcarts"/>).
    /// </summary>
    public const string CodeEcartsNonAcceptes = "ecarts_non_acceptes";

    /// <summary>La version du Launcher n'a pas la forme d'une version.</summary>
    public const string CodeVersionDuLauncherIllisible = "version_du_launcher_illisible";

    /// <summary>
    /// Un document sur lequel le joueur doit se prononcer sur les écarts avant de jouer.
    /// </summary>
    public static bool ExigeLesEcarts(string document) =>
        string.Equals(document, "accord", StringComparison.Ordinal);

    /// <summary>
    /// Le texte à montrer au Launcher. La langue est relue dans la liste publiée : une langue inconnue
    /// se remplace par « fr » au lieu de chercher une entrée qui n'y est pas.
    /// </summary>
    public static TextePublie TexteAMontrer(string document, string? langue)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!DocumentsPourJouer.Contains(document, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                $"« {document} » ne s'accepte pas au serveur.", nameof(document));
        }
        var version = RegistreDesTextes.EnVigueur(document);
        var lecture = langue is not null && version.Langues.Contains(langue, StringComparer.Ordinal)
            ? langue
            : "fr";
        return Lire(version, lecture);
    }

    /// <summary>
    /// Le verdict sur une demande, ou rien quand l'acceptation est recevable. Relu à chaque fois : la
    /// version en vigueur peut changer pendant qu'un Launcher est ouvert.
    /// </summary>
    public static string? Juger(DemandeDAcceptation demande)
    {
        ArgumentNullException.ThrowIfNull(demande);
        if (demande.Document is null
            || !DocumentsAuCompte.Contains(demande.Document, StringComparer.Ordinal))
        {
            return CodeDocumentRefuse;
        }
        var version = RegistreDesTextes.EnVigueur(demande.Document);
        if (!string.Equals(demande.Version, version.Version, StringComparison.Ordinal))
        {
            return CodeVersionPasEnVigueur;
        }
        if (demande.Langue is null || !version.Langues.Contains(demande.Langue, StringComparer.Ordinal))
        {
            return CodeLangueInconnue;
        }
        if (demande.Empreinte is null
            || !string.Equals(
                demande.Empreinte, Lire(version, demande.Langue).Empreinte, StringComparison.OrdinalIgnoreCase))
        {
            return CodeEmpreinteDifferente;
        }
        if (ExigeLesEcarts(demande.Document) && !demande.EcartsAcceptes)
        {
            return CodeEcartsNonAcceptes;
        }
        if (!VersionDuLauncherLisible(demande.VersionDuLauncher))
        {
            return CodeVersionDuLauncherIllisible;
        }
        return null;
    }

    /// <summary>
    /// Ce qu'on accepte comme version du Launcher, pas une forme exacte : absente, ou non vide, courte,
    /// faite de lettres, de chiffres et de « . », « - », « + ».
    /// </summary>
    public static bool VersionDuLauncherLisible(string? version) =>
        version is null || version.Length > 0 && version.Length <= VersionDuLauncherLongueurMaximale
            && version.All(static c =>
                (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || c is '.' or '-' or '+');

    /// <summary>
    /// Un texte publié se lit une fois par document, version et langue, puis se reprend du cache.
    /// </summary>
    private static TextePublie Lire(VersionPubliee version, string langue) =>
        Lus.GetOrAdd((version.Id, version.Version, langue), _ => TextesPublies.Lire(version, langue));

    /// <summary>Les documents qui s'acceptent au compte.</summary>
    public static IReadOnlyList<string> DocumentsAuCompte { get; } = ["cluf", "cgu", "accord"];

    /// <summary>Les documents que le Launcher peut montrer sur la voie ouverte.</summary>
    public static IReadOnlyList<string> DocumentsPourJouer { get; } = ["accord"];

    /// <summary>
    /// Les textes déjà lus, par document, version et langue. Reconstruit au redémarrage du programme :
    /// le cache n'a pas à vivre ailleurs que dans la mémoire du serveur.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Id, string Version, string Langue), TextePublie> Lus = new();
}
