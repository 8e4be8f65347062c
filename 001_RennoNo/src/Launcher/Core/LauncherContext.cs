/*
 * Builds the launcher's shared services once and hands them to screens as one record. Create makes
 * a single UserSession, which the report uploader and the record both receive, and a single JWKS
 * signature verifier, which the game installer and the update service both use. The music player
 * is created before the sound player so the sound player can be built from it. When the record is
 * built without Create, the init properties fall back to their empty or default instances.
 */
using Auth;
using Launcher;
using Buffers;
using RennoNo;

namespace Launcher.Core;

/// <summary>Contexte partagé du lanceur : services et état communs passés aux écrans.</summary>
public sealed record LauncherContext(
    AuthService Auth,
    LastEmailStore Jetons,
    UserSession Session,
    GameInstaller Installation,
    LauncherUpdater Demarrage,
    CatalogClient Actualites,
    ReportUploader Rapporteur,
    LanguageFile Langue,
    AcceptanceStore Textes)
{
    /// <summary>Avis d'installation transmis au démarrage, ou <c>null</c>.</summary>
    public string? AvisDInstallation { get; init; }

    /// <summary>Lecteur de musique du lanceur.</summary>
    public MusicPlayer Musique { get; init; } = MusicPlayer.CreateEmpty();

    /// <summary>Lecteur des sons de l'interface.</summary>
    public SoundPlayer Sons { get; init; } = SoundPlayer.CreateDefault();

    /// <summary>Suivi du processus du jeu.</summary>
    public GameMonitor SuiviDuJeu { get; init; } = new();

    /// <summary>Panneaux affichés dans le tableau de bord.</summary>
    public PanelStore Panneaux { get; init; } = PanelStore.CreateEmpty();

    /// <summary>Client des nouvelles.</summary>
    public NewsClient Nouvelles { get; init; } = NewsClient.Muettes;

    /// <summary>Gestion du pointeur.</summary>
    public PointerController Pointeur { get; init; } = PointerController.CreateEmpty();

    /// <summary>Construit le contexte du lanceur et ses services.</summary>
    public static LauncherContext Create()
    {
        // This one instance is passed to the report uploader and stored as Session, so tokens
        // saved later are seen by both.
        UserSession sessionJeu = new();
        ReportUploader rapporteur = new ReportUploader(ContentReader.ForReports(), sessionJeu);
        rapporteur.Register();
        JwksSignatureVerifier verificateur = new JwksSignatureVerifier(ContentReader.ForKeySet());
        string racineDonnees = GameInstaller.GetDefaultStorageDirectory();
        // Makes sure the data root exists before DataFolder and GameInstaller receive it; an
        // existing directory is left as is.
        Directory.CreateDirectory(racineDonnees);
        // The callback copies each folder it is given into the static
        // PathRedactor.DossierDuJeuChoisi.
        DataFolder dossierDuJeu = new DataFolder(racineDonnees)
        {
            AnnoncerLaRacine = d => PathRedactor.DossierDuJeuChoisi = d
        };
        GameInstaller installation = new GameInstaller(ContentReader.ForInstaller(), verificateur, racineDonnees, dossierDuJeu);
        // The null-conditional calls make releasing and resuming the slot do nothing when
        // Program.Instance is null.
        UpdateService misesAJour = new UpdateService(ContentReader.ForLauncher(), verificateur, KeyRing.DuLauncher)
        {
            LibererLaPlace = () => Program.Instance?.ReleaseSlot(),
            ReprendreLaPlace = () => Program.Instance?.ResumeSlot()
        };
        LauncherUpdater demarrage = new LauncherUpdater(installation, misesAJour);
        // Kept in a local so that Musique and the sound player built below share this same player.
        MusicPlayer musique = MusicPlayer.Create();

        return new LauncherContext(
            new AuthService(ContentReader.ForAuth()),
            new LastEmailStore(),
            sessionJeu,
            installation,
            demarrage,
            new CatalogClient(ContentReader.ForCatalog()),
            rapporteur,
            LanguageFile.CreateDefault(),
            AcceptanceStore.CreateDefault())
        {
            AvisDInstallation = Program.AvisDInstallation,
            Musique = musique,
            Sons = SoundPlayer.Create(musique),
            Panneaux = PanelStore.CreateDefault(),
            Nouvelles = new NewsClient(ContentReader.ForLauncher()),
            Pointeur = PointerController.Create()
        };
    }
}
