using Buffers;
using Launcher.Core;
using Localization;
using RennoNo.Services;
using Resources;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher;

/// <summary>
/// Le remplacement d'un launcher en place, opéré depuis l'exécutable en cours.
/// </summary>
public sealed class InstallationContext
{
    public const string AppDisplayName = "Afterlife Horizon Online";
    public const string GameLauncherFileName = "ALHOLauncher.exe";
    public const string RelayLauncherFileName = "RennoNo.exe";
    public const string ShortcutFileName = "Afterlife Horizon Online.lnk";

    /// <summary>
    /// L'argument qui dit à une instance déjà installée qu'elle vient d'être installée.
    /// </summary>
    public const string InstalledArgument = "--installe";

    /// <summary>
    /// L'argument posé par l'instance qui vient de se copier à sa place.
    /// </summary>
    public const string FromCopyArgument = "--depuis-une-copie";

    /// <summary>
    /// L'argument posé par le relais renommé.
    /// </summary>
    public const string RenamedArgument = "--renomme";

    private const int ResourceTypeVersion = 16;
    private const int DirectoryFlag = int.MinValue;
    private const uint FixedFileInfoSignature = 0xFEEF04BD;
    private const int FixedFileInfoOffset = 40;

    private readonly string _executableCourant;
    private readonly string _dossierDInstallation;
    private readonly string _profil;

    public InstallationContext(string executableCourant, string dossierDInstallation, string profil)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableCourant);
        ArgumentException.ThrowIfNullOrWhiteSpace(dossierDInstallation);
        ArgumentException.ThrowIfNullOrWhiteSpace(profil);

        _executableCourant = Path.GetFullPath(executableCourant);
        _dossierDInstallation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossierDInstallation));
        _profil = profil;
    }

    /// <summary>
    /// L'exécutable en cours d'exécution, ramené à un chemin complet pour les comparaisons.
    /// </summary>
    public string ExecutableCourant => _executableCourant;

    /// <summary>
    /// Le dossier où déposer le launcher.
    /// </summary>
    public string DossierDInstallation => _dossierDInstallation;

    /// <summary>
    /// Le nom du profil d'installation.
    /// </summary>
    public string Profil => _profil;

    /// <summary>
    /// Là où l'exécutable installé doit se trouver.
    /// </summary>
    public string ExecutableInstalle => Path.Combine(DossierDInstallation, GameLauncherFileName);

    /// <summary>
    /// Là où vit le relais.
    /// </summary>
    public string ExecutableDuRelais => Path.Combine(DossierDInstallation, RelayLauncherFileName);

    /// <summary>
    /// Où se trouve cette instance, déduit du chemin de son exécutable.
    /// </summary>
    public PlaceDuLauncher Place => LauncherPlacement.ResolvePlacement(ExecutableCourant, ExecutableInstalle, ExecutableDuRelais);

    public bool EstUnPaquet
    {
        get;
        init;
    }

    public bool CompilationDeDeveloppement
    {
        get;
        init;
    }

    public bool InstanceIsolee
    {
        get;
        init;
    }

    /// <summary>
    /// La version de cette instance, en chaîne.
    /// </summary>
    public string VersionCourante
    {
        get;
        init;
    } = StringTable.CachedString67();

    /// <summary>
    /// Délai d'attente par défaut du verrou d'installation.
    /// </summary>
    public static readonly TimeSpan DefaultMutexWait = TimeSpan.FromMinutes(3);

    /// <summary>
    /// La fabrique du lancement du processus.
    /// </summary>
    public Func<ProcessStartInfo, IProcessExit> Lancer
    {
        get;
        init;
    } = ProcessWrapper.Start;

    /// <summary>
    /// L'espace libre disponible sur le volume qui porte un chemin.
    /// </summary>
    public Func<string, long> MesurerEspaceLibre
    {
        get;
        init;
    } = DiskSpaceProbe.MesurerLaPlaceLibre;

    /// <summary>
    /// La source du temps.
    /// </summary>
    public TimeProvider Horloge
    {
        get;
        init;
    } = TimeProvider.System;

    /// <summary>
    /// Le nombre de tentatives sur une opération système passagère.
    /// </summary>
    public int Tentatives
    {
        get;
        init;
    } = 10;

    /// <summary>
    /// Le délai entre deux tentatives sur une opération système passagère.
    /// </summary>
    public TimeSpan PauseEntreTentatives
    {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Le temps accordé au processus, depuis son lancement, pour rester en vie.
    /// </summary>
    public TimeSpan DelaiDeDemarrage
    {
        get;
        init;
    } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// L'intervalle entre deux observations du processus, pendant la période de démarrage.
    /// </summary>
    public TimeSpan IntervalleDObservation
    {
        get;
        init;
    } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Le temps laissé pour obtenir le verrou d'installation.
    /// </summary>
    public TimeSpan AttenteDuVerrou
    {
        get;
        init;
    } = DefaultMutexWait;

    /// <summary>
    /// La lecture de la cible d'un raccourci <c>.lnk</c>.
    /// </summary>
    public Func<string, string> LireLaCibleDuRaccourci
    {
        get;
        init;
    } = ShortcutReader.LireLaCible;

    /// <summary>
    /// Vrai si l'instance se trouve chez elle.
    /// </summary>
    public bool EstChezLui => Place == PlaceDuLauncher.ChezLui;

    /// <summary>
    /// Le contexte de l'exécutable en cours, ou <c>null</c> s'il ne peut être établi.
    /// </summary>
    public static InstallationContext? CreateFromProcess()
    {
        string? executable = Environment.ProcessPath;

        string racine = GetLocalApplicationData();

        if (string.IsNullOrEmpty(executable) || !Path.IsPathFullyQualified(racine))
        {
            return null;
        }

        string dossier = LauncherConstants.AppDataFolderName;

        return new InstallationContext(executable, GetInstallFolder(dossier, racine), dossier)
        {
            EstUnPaquet = string.IsNullOrEmpty(typeof(InstallationContext).Assembly.Location),
            CompilationDeDeveloppement = EstUneCompilationDeDeveloppement,
            InstanceIsolee = !string.Equals(dossier, StringTable.ml(), StringComparison.Ordinal),
        };
    }

    public static bool EstUneCompilationDeDeveloppement => false;

    /// <summary>
    /// Le dossier d'installation d'un profil sous une racine.
    /// </summary>
    public static string GetInstallFolder(string profil, string racine)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profil);
        ArgumentException.ThrowIfNullOrWhiteSpace(racine);

        if (!string.Equals(profil, StringTable.ml(), StringComparison.Ordinal))
        {
            return Path.Combine(racine, profil, StringTable.mm());
        }

        return Path.Combine(racine, StringTable.mN(), StringTable.CachedString76());
    }

    /// <summary>
    /// Le dossier d'installation d'un profil, le profil par défaut prenant le dossier donné.
    /// </summary>
    public static string ResolveInstallFolder(string profil, string racine, string dossierDInstallation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profil);
        ArgumentNullException.ThrowIfNull(racine);
        ArgumentNullException.ThrowIfNull(dossierDInstallation);

        if (!string.Equals(profil, StringTable.ml(), StringComparison.Ordinal))
        {
            return Path.Combine(racine, profil, StringTable.mO());
        }

        return dossierDInstallation;
    }

    /// <summary>
    /// Vrai si l'issue signifie qu'une autre instance a pris le relais.
    /// </summary>
    public static bool IsBlockingIssue(IssueDeLInstallation issue)
    {
        return issue is >= IssueDeLInstallation.Installee and <= IssueDeLInstallation.Reparee;
    }

    /// <summary>
    /// Le motif pour lequel l'instance ne peut pas opérer de mise à jour, s'il y en a un.
    /// </summary>
    public IssueDeLInstallation? FindPreInstallIssue()
    {
        if (!EstUnPaquet)
        {
            return IssueDeLInstallation.PasUnPaquet;
        }

        if (EstChezLui)
        {
            return IssueDeLInstallation.ChezLui;
        }

        if (!CompilationDeDeveloppement || InstanceIsolee)
        {
            return null;
        }

        return IssueDeLInstallation.DeveloppementSansInstanceIsolee;
    }

    /// <summary>
    /// Fait le nécessaire pour que l'exécutable en cours soit celui de l'installation, sous verrou.
    /// </summary>
    public IssueDeLInstallation CheckInstallation()
    {
        IssueDeLInstallation? issue = FindPreInstallIssue();

        if (issue.HasValue)
            return issue.GetValueOrDefault();

        try
        {
            using Mutex verrou = new(initiallyOwned: false, name: QuoteArgument(Profil));

            bool acquis;
            try
            {
                acquis = verrou.WaitOne(AttenteDuVerrou);
            }
            catch (AbandonedMutexException)
            {
                acquis = true;
            }

            if (!acquis)
            {
                Logger.Courant.Signaler(StringTable.mo(), null);

                return IssueDeLInstallation.Echec;
            }

            try
            {
                return CheckInstallationAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                verrou.ReleaseMutex();
            }
        }
        catch (Exception ex) when (!ReportUploader.IsFatal(ex))
        {
            // La mise à jour ne doit en aucun cas empêcher le launcher de démarrer.
            InstallationLogger.LogErrorWithContext(StringTable.mP(), ex);

            return IssueDeLInstallation.Echec;
        }
    }

    public async Task<IssueDeLInstallation>
        CheckInstallationAsync(CancellationToken arret = default)
    {
        IssueDeLInstallation? issue = FindPreInstallIssue();

        if (issue.HasValue)
            return issue.GetValueOrDefault();

        await ExecutableReplacer.DeleteBackupsAsync(ExecutableCourant, 1, TimeSpan.Zero, Horloge, arret).ConfigureAwait(false);

        PlaceDuLauncher place = Place;

        if (File.Exists(ExecutableInstalle))
        {
            if (await IsNewerThanInstalledAsync(arret).ConfigureAwait(false))
            {
                return await ReplaceInstalledAsync(LauncherPlacement.ResolveLaunchTarget(place, FromCopyArgument), arret).ConfigureAwait(false)
                    ? IssueDeLInstallation.MiseAJour
                    : IssueDeLInstallation.Echec;
            }

            if (await LaunchInstalledAsync(LauncherPlacement.ResolveLaunchTarget(place, FromCopyArgument)).ConfigureAwait(false))
            {
                return IssueDeLInstallation.Relance;
            }

            return await ReplaceInstalledAsync(LauncherPlacement.ResolveLaunchTarget(place, InstalledArgument), arret).ConfigureAwait(false)
                ? IssueDeLInstallation.Reparee
                : IssueDeLInstallation.Echec;
        }

        return await ReplaceInstalledAsync(LauncherPlacement.ResolveLaunchTarget(place, InstalledArgument), arret).ConfigureAwait(false)
            ? IssueDeLInstallation.Installee
            : IssueDeLInstallation.Echec;
    }

    /// <summary>
    /// Le message à montrer d'après l'issue de l'installation et les arguments reçus, s'il y en a un.
    /// </summary>
    public string?
        HandleArguments(IssueDeLInstallation issue, string[] arguments, Func<string> dossierDuMenuDemarrer, Func<string, string, string, bool> creerLeRaccourci)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(dossierDuMenuDemarrer);
        ArgumentNullException.ThrowIfNull(creerLeRaccourci);

        if (issue == IssueDeLInstallation.Echec)
        {
            return Place != PlaceDuLauncher.Relais
                ? Localizer.Translate(StringTable.mR())
                : null;
        }

        bool installe = arguments.Contains(InstalledArgument, StringComparer.Ordinal);
        bool depuisUneCopie = arguments.Contains(FromCopyArgument, StringComparer.Ordinal);
        bool renomme = arguments.Contains(RenamedArgument, StringComparer.Ordinal);

        if (issue != IssueDeLInstallation.ChezLui || !installe && !depuisUneCopie && !renomme)
        {
            return null;
        }

        string dossier = dossierDuMenuDemarrer();
        string? dansLeMenuDemarrer = Path.IsPathFullyQualified(dossier)
            ? Path.Combine(dossier, ShortcutFileName)
            : null;

        if (renomme && !installe)
        {
            ReplaceRelayShortcut(dansLeMenuDemarrer, creerLeRaccourci);

            return null;
        }

        if (installe)
        {
            bool fait = dansLeMenuDemarrer != null && creerLeRaccourci(dansLeMenuDemarrer, ExecutableCourant, StringTable.CachedString76());

            InstallationLogger.LogOutcome(fait);

            return Localizer.Translate(fait ? StringTable.mU() : StringTable.mt());
        }

        if (dansLeMenuDemarrer == null || !File.Exists(dansLeMenuDemarrer))
        {
            return null;
        }

        return Localizer.Translate(StringTable.mu());
    }

    /// <summary>
    /// Refait le raccourci si sa cible est encore l'exécutable du relais.
    /// </summary>
    private void ReplaceRelayShortcut(string? raccourci, Func<string, string, string, bool> creer)
    {
        if (raccourci == null || !File.Exists(raccourci))
        {
            return;
        }

        string cible;
        try
        {
            cible = LireLaCibleDuRaccourci(raccourci);
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or InvalidCastException or ArgumentException)
        {
            InstallationLogger.LogErrorWithContext(StringTable.mV(), ex);
            return;
        }

        if (!LauncherPlacement.IsSameInstallPath(cible, ExecutableDuRelais))
            return;

        bool fait = creer(raccourci, ExecutableCourant, StringTable.CachedString76());
        Logger.Courant.Informer(fait ? StringTable.mW() : StringTable.mv());
    }

    public static string QuoteArgument(string valeur)
        => StringTable.mw() + valeur + StringTable.mX();

    /// <summary>
    /// Vrai si cette instance est plus récente que l'installée, ou de même version mais différente.
    /// </summary>
    private async Task<bool> IsNewerThanInstalledAsync(CancellationToken arret)
    {
        Version? installee = ReadFileVersion(ExecutableInstalle);

        if (installee is null || !Version.TryParse(VersionCourante, out Version? courante))
        {
            return false;
        }

        int cmp = new Version(courante.Major, courante.Minor, Math.Max(0, courante.Build))
            .CompareTo(new Version(installee.Major, installee.Minor, Math.Max(0, installee.Build)));

        if (cmp != 0)
            return cmp > 0;

        try
        {
            string empreinteCourante = await HashFileAsync(ExecutableCourant, arret).ConfigureAwait(false);
            string empreinteInstallee = await HashFileAsync(ExecutableInstalle, arret).ConfigureAwait(false);

            return !string.Equals(empreinteCourante, empreinteInstallee, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallationLogger.LogErrorWithContext(StringTable.GetString4023(), ex);
            return false;
        }
    }

    /// <summary>
    /// La version de fichier lue dans la ressource Win32 <c>RT_VERSION</c> de l'exécutable.
    /// </summary>
    public static Version? ReadFileVersion(string executable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);

        try
        {
            using FileStream fs =
                new(executable, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

            using PEReader reader = new(fs);

            DirectoryEntry? resources = reader.PEHeaders.PEHeader?.ResourceTableDirectory;

            if (resources is not { Size: > 0 })
                return null;

            BlobReader directory = reader.GetSectionData(resources.Value.RelativeVirtualAddress).GetReader();

            // Premier niveau — les types.
            (bool EstUnDossier, int Decalage)? types = FindResourceEntry(directory, 0, ResourceTypeVersion);
            if (types is not { EstUnDossier: true })
                return null;

            // Deuxième niveau — les noms. On prend le premier disponible.
            (bool EstUnDossier, int Decalage)? noms = FindResourceEntry(directory, types.Value.Decalage, null);
            if (noms is not { EstUnDossier: true })
                return null;

            // Troisième niveau — les langues. On prend la première disponible.
            (bool EstUnDossier, int Decalage)? langues = FindResourceEntry(directory, noms.Value.Decalage, null);
            if (langues is not { EstUnDossier: false })
                return null;

            directory.Offset = langues.Value.Decalage;

            int dataOffset = directory.ReadInt32();

            int dataSize = directory.ReadInt32();

            BlobReader data = reader.GetSectionData(dataOffset).GetReader();

            if (dataSize < 56 || data.Length < 56)
                return null;

            data.Offset = FixedFileInfoOffset;

            if (data.ReadUInt32() != FixedFileInfoSignature)
                return null;

            data.ReadUInt32(); // dwStrucVersion

            uint fileVersionMs = data.ReadUInt32();
            uint fileVersionLs = data.ReadUInt32();

            return new Version((int)(fileVersionMs >> 16), (int)(fileVersionMs & 0xFFFF), (int)(fileVersionLs >> 16), (int)(fileVersionLs & 0xFFFF));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or BadImageFormatException
            or InvalidOperationException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// La première entrée d'un répertoire de ressources, filtrée par identifiant si demandé.
    /// </summary>
    /// <returns>Si l'entrée est un sous-répertoire, et son décalage dans la section.</returns>
    private static (bool EstUnDossier, int Decalage)? FindResourceEntry(BlobReader directory, int blockOffset, int? filterId)
    {
        directory.Offset = blockOffset + 12;

        int count = directory.ReadUInt16() + directory.ReadUInt16();

        for (int i = 0; i < count; i++)
        {
            int id = directory.ReadInt32();

            int word = directory.ReadInt32();

            if (filterId.HasValue && id != filterId.GetValueOrDefault())
                continue;

            return ((word & DirectoryFlag) != 0, word & int.MaxValue);
        }

        return null;
    }

    /// <summary>
    /// L'empreinte SHA-256 d'un fichier, en hexadécimal.
    /// </summary>
    private static async Task<string> HashFileAsync(string chemin, CancellationToken arret)
    {
        FileStream stream = new(chemin, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

        await using (stream.ConfigureAwait(false))
        {
            byte[] empreinte = await SHA256.HashDataAsync(stream, arret).ConfigureAwait(false);

            return Convert.ToHexString(empreinte);
        }
    }

    /// <summary>
    /// Lance l'exécutable installé et s'assure qu'il reste en vie pendant la période de démarrage.
    /// </summary>
    private async Task<bool> LaunchInstalledAsync(string argument)
    {
        IProcessExit instance;

        try
        {
            instance = Lancer(CreateStartInfo(ExecutableInstalle, argument));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            InstallationLogger.LogErrorWithContext(StringTable.GetString4021(), ex);

            return false;
        }

        using (instance)
        {
            ExecutableReplacer.Observation observation = await ExecutableReplacer.ObserveAsync(
                    instance, Horloge, DelaiDeDemarrage, IntervalleDObservation)
                .ConfigureAwait(false);

            if (observation == ExecutableReplacer.Observation.ArreteeEnErreur)
            {
                Logger.Courant.Signaler(StringTable.GetString4022(), null);

                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Copie cette instance à côté de l'installée, puis la met à sa place et la lance.
    /// </summary>
    private async Task<bool> ReplaceInstalledAsync(string argument, CancellationToken arret)
    {
        string copieTemporaire = string.Concat(ExecutableInstalle, StringTable.Qd());

        string empreinte;
        try
        {
            Directory.CreateDirectory(DossierDInstallation);

            empreinte = await CopyAndHashAsync(copieTemporaire, arret).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            InstallationLogger.LogErrorWithContext(StringTable.GetString4018(), ex);
            TryDelete(copieTemporaire);

            return false;
        }

        IssueDuRemplacement issue = await new ExecutableReplacer(ExecutableInstalle, empreinte)
        {
            Lancer = startInfo =>
            {
                startInfo.ArgumentList.Add(argument);
                return Lancer(startInfo);
            },
            Horloge = Horloge,
            Tentatives = Tentatives,
            PauseEntreTentatives = PauseEntreTentatives,
            DelaiDeDemarrage = DelaiDeDemarrage,
            IntervalleDObservation = IntervalleDObservation,
        }.ReplaceAsync(arret).ConfigureAwait(false);

        if (issue == IssueDuRemplacement.Reussi)
        {
            return true;
        }

        TryDelete(copieTemporaire);

        Logger.Courant.Signaler($"{StringTable.GetString4019()}{issue}{StringTable.GetString4020()}", null);

        return false;
    }

    /// <summary>
    /// Copie l'exécutable courant vers la cible et retourne son empreinte SHA-256.
    /// </summary>
    private async Task<string> CopyAndHashAsync(string cible, CancellationToken arret)
    {
        FileStream source = new(ExecutableCourant, FileMode.Open, FileAccess.Read, FileShare.Read);

        await using (source.ConfigureAwait(false))
        {
            DiskSpaceProbe.ExigerLaPlaceLibre(DossierDInstallation, source.Length, MesurerEspaceLibre);

            byte[] empreinte = await SHA256.HashDataAsync(source, arret).ConfigureAwait(false);
            string hexadecimal = Convert.ToHexString(empreinte);

            source.Position = 0;

            FileStream destination = ExecutableReplacer.CreateFreshFile(cible, null);

            await using (destination.ConfigureAwait(false))
            {
                await source.CopyToAsync(destination, arret).ConfigureAwait(false);
            }

            return hexadecimal;
        }
    }

    private static ProcessStartInfo CreateStartInfo(string executable, string argument)
    {
        ProcessStartInfo startInfo = ExecutableReplacer.CreateStartInfo(executable);

        startInfo.ArgumentList.Add(argument);

        return startInfo;
    }

    private static string GetLocalApplicationData()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    private static void TryDelete(string chemin)
    {
        try
        {
            File.Delete(chemin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
