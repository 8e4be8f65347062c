/*
 * Collects facts about a chosen install path and the current Windows account into one immutable
 * record with init-only properties. These cover the drive type and file system, whether the drive
 * letter counts as substituted, the path with links resolved, and whether a file named by a
 * StringTable entry sits in an ancestor folder. They also cover elevation and lists of system,
 * user and launcher folders. Create is the entry point: off Windows it returns a record with only
 * CheminsWindows set to false and every other property at its default. CreateForWindows gathers
 * each value, tolerating I/O and access failures, and builds the record in one initializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using StringTable= global::Resources.StringTable;

namespace Launcher.Core;

public sealed record InstallContext
{
    public const string GameTitle="Afterlife Horizon Online";
    public InstallContext()
    {
    }
    public bool CheminsWindows
    {
        get;
        init;
    } = true;
    public bool Eleve
    {
        get;
        init;
    }
    /// <summary>
    /// Autre also stands for drive types not mapped in CreateForWindows and for a failed DriveInfo
    /// lookup.
    /// </summary>
    public RennoNo.Services.TypeDeLecteur Lecteur
    {
        get;
        init;
    } = RennoNo.Services.TypeDeLecteur.Autre;
    public string? FormatDuLecteur
    {
        get;
        init;
    }
    public bool LecteurSubstitue
    {
        get;
        init;
    }
    public string? PointDeReparse
    {
        get;
        init;
    }
    /// <summary>
    /// The DLL is looked up only in System32. QueryDosDevice fills Cible with null-terminated
    /// strings and returns the count of characters stored, or 0 on failure.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", EntryPoint="QueryDosDeviceW", ExactSpelling=true, CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern uint QueryDosDevice(string Nom,[Out] char[] Cible,uint Taille);
    /// <summary>
    /// Works only for drive-letter roots. For 'D:\Jeux' it queries 'D:' and keeps the text up to
    /// the first null. A UNC root such as '\\serveur\part' has '\' at index 1 and yields null. With
    /// no null in the buffer, the length is capped at 1024.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? GetDosDeviceTarget(string Chemin)
    {
        string?racine=Path.GetPathRoot(Chemin);
        if(racine==null
           ||racine.Length<2
           ||racine[1]!=':')
        {
            return null;
        }
        char[] cible=new char[1024];
        uint longueur=QueryDosDevice(racine[..2],cible,(uint)cible.Length);
        if(longueur==0)
        {
            return null;
        }
        int fin=Array.IndexOf(cible,'\0');
        return new string(cible,0,fin<0
                               ?(int)Math.Min(longueur,(uint)cible.Length)
                               :fin);
    }
    public bool TemoinAuDessus
    {
        get;
        init;
    }
    internal static string GetFolder(Environment.SpecialFolder dossier)
    {
        return Environment.GetFolderPath(dossier,
                                         Environment.SpecialFolderOption.DoNotVerify);
    }
    /// <summary>
    /// Lists the launcher's candidate data folders. These are the given data folder, a path under
    /// the local folder built from two StringTable entries, and the Racine and Ancien of
    /// ProfileFolders for nomDuDossier and for a second name from StringTable. Duplicates are
    /// dropped ignoring case, and each first occurrence keeps its position.
    /// </summary>
    public static string[] DistinctPaths(string dossierDeDonnees,string dossierLocal,string nomDuDossier)
    {
        ProfileFolders actuel=new ProfileFolders(dossierLocal,nomDuDossier,null);
        ProfileFolders ancienNom=new ProfileFolders(dossierLocal,StringTable.ml(),null);
        return new[]
        {
            dossierDeDonnees,
            Path.Combine(dossierLocal,StringTable.mN(),StringTable.CachedString76()),
            actuel.Racine,
            actuel.Ancien,
            ancienNom.Racine,
            ancienNom.Ancien,
        }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public IReadOnlyList<string> DossiersSysteme
    {
        get;
        init;
    } = Array.Empty<string>();
    public string? DossierDesProfils
    {
        get;
        init;
    }
    public string? ProfilDeCeCompte
    {
        get;
        init;
    }
    public IReadOnlyList<string> DossiersSynchronises
    {
        get;
        init;
    } = Array.Empty<string>();
    public string? DossierDeLExecutable
    {
        get;
        init;
    }
    public IReadOnlyList<string> DossiersDuLauncher
    {
        get;
        init;
    } = Array.Empty<string>();
    public string? RacineActuelle
    {
        get;
        init;
    }
    /// <summary>
    /// A null or empty target also returns true, so a path that GetDosDeviceTarget cannot query,
    /// such as a UNC path, counts as substituted.
    /// </summary>
    public static bool IsSubstituteTarget(string? cible)
    {
        return string.IsNullOrEmpty(cible)
               ||cible.StartsWith(StringTable.Pt(),StringComparison.Ordinal);
    }
    /// <summary>
    /// Walks from the path's parent up to the volume root and stops at the first folder holding the
    /// file whose name comes from StringTable; the path itself is not checked. On an I/O or access
    /// error, the resolved path falls back to chemin if resolution had not returned yet.
    /// </summary>
    public static (string Resolu,bool TemoinTrouve) ResolveReparse(string chemin)
    {
        string?resolu=null;
        bool temoinAuDessus=false;
        try
        {
            resolu=PathResolver.ResoudreLesLiens(chemin);
            for(DirectoryInfo?dossier=Directory.GetParent(chemin);
                dossier!=null;
                dossier=dossier.Parent)
            {
                if(File.Exists(Path.Combine(dossier.FullName,StringTable.kx())))
                {
                    temoinAuDessus=true;
                    break;
                }
            }
        }
        catch(Exception exc) when(exc is IOException||exc is UnauthorizedAccessException)
        {
            resolu??=chemin;
        }
        return (resolu,temoinAuDessus);
    }
    /// <summary>
    /// chemins must not be null even off Windows, where chemin is not read.
    /// </summary>
    public static InstallContext Create(string chemin,InstallPaths chemins)
    {
        ArgumentNullException.ThrowIfNull(chemins,StringTable.PT());
        return !OperatingSystem.IsWindows()
               ?new InstallContext{CheminsWindows=false}
               :CreateForWindows(chemin,chemins);
    }
    [SupportedOSPlatform("windows")]
    private static InstallContext CreateForWindows(string chemin,InstallPaths chemins)
    {
        RennoNo.Services.TypeDeLecteur lecteur=RennoNo.Services.TypeDeLecteur.Autre;
        string?format=null;
        try
        {
            // DriveType values other than the three listed, such as CDRom or Ram, map to Autre. A
            // caught error keeps Autre and a null format.
            DriveInfo volume=new DriveInfo(Path.GetPathRoot(chemin)??chemin);
            lecteur=volume.DriveType switch
                    {
                        DriveType.Fixed=>RennoNo.Services.TypeDeLecteur.Fixe,
                        DriveType.Network=>RennoNo.Services.TypeDeLecteur.Reseau,
                        DriveType.Removable=>RennoNo.Services.TypeDeLecteur.Amovible,
                        _=>RennoNo.Services.TypeDeLecteur.Autre,
                    };
            // Avant qu'un volume soit monté, DriveFormat lève IOException
            format=volume.IsReady?volume.DriveFormat:null;
        }
        catch(Exception exc) when(exc is IOException
                               or UnauthorizedAccessException
                               or ArgumentException)
        {
        }
        // With DoNotVerify, GetFolder returns paths even for folders not yet created. A folder
        // with no meaning on this system comes back empty, and the filters below drop those
        // entries.
        string dossierDuProfil=GetFolder(Environment.SpecialFolder.UserProfile);
        string dossierLocal=GetFolder(Environment.SpecialFolder.LocalApplicationData);
        string dossierWindows=GetFolder(Environment.SpecialFolder.Windows);
        (string resolu,bool temoinAuDessus)=ResolveReparse(chemin);
        // Path.Combine with an empty first part would return the second part alone as a relative
        // path. That is why the Windows folder is checked before its subfolder is added, and the
        // same guard covers the profile subfolder below.
        string[] dossiersSystemes=
        [
            dossierWindows,
            GetFolder(Environment.SpecialFolder.System),
            GetFolder(Environment.SpecialFolder.SystemX86),
            GetFolder(Environment.SpecialFolder.ProgramFiles),
            GetFolder(Environment.SpecialFolder.ProgramFilesX86),
            GetFolder(Environment.SpecialFolder.CommonProgramFiles),
            GetFolder(Environment.SpecialFolder.CommonProgramFilesX86),
            GetFolder(Environment.SpecialFolder.CommonApplicationData),
            Path.GetTempPath(),
            string.IsNullOrEmpty(dossierWindows)
                ?string.Empty
                :Path.Combine(dossierWindows,StringTable.PU()),
        ];
        string[] dossiersVirtualStore=
        [
            GetFolder(Environment.SpecialFolder.Desktop),
            GetFolder(Environment.SpecialFolder.DesktopDirectory),
            GetFolder(Environment.SpecialFolder.MyDocuments),
            GetFolder(Environment.SpecialFolder.MyPictures),
            GetFolder(Environment.SpecialFolder.MyMusic),
            GetFolder(Environment.SpecialFolder.MyVideos),
            GetFolder(Environment.SpecialFolder.Favorites),
            GetFolder(Environment.SpecialFolder.ApplicationData),
            GetFolder(Environment.SpecialFolder.Startup),
            GetFolder(Environment.SpecialFolder.StartMenu),
            GetFolder(Environment.SpecialFolder.Programs),
            GetFolder(Environment.SpecialFolder.Templates),
            GetFolder(Environment.SpecialFolder.Recent),
            GetFolder(Environment.SpecialFolder.SendTo),
            GetFolder(Environment.SpecialFolder.CommonDesktopDirectory),
            GetFolder(Environment.SpecialFolder.CommonDocuments),
            GetFolder(Environment.SpecialFolder.CommonPictures),
            GetFolder(Environment.SpecialFolder.CommonMusic),
            GetFolder(Environment.SpecialFolder.CommonVideos),
            GetFolder(Environment.SpecialFolder.CommonStartup),
            GetFolder(Environment.SpecialFolder.CommonStartMenu),
            GetFolder(Environment.SpecialFolder.CommonPrograms),
            GetFolder(Environment.SpecialFolder.CommonTemplates),
            string.IsNullOrEmpty(dossierDuProfil)
                ?string.Empty
                :Path.Combine(dossierDuProfil,StringTable.Pu()),
            Environment.GetEnvironmentVariable(StringTable.PV())??string.Empty,
            Environment.GetEnvironmentVariable(StringTable.Pv())??string.Empty,
            Environment.GetEnvironmentVariable(StringTable.PW())??string.Empty,
        ];
        // The identity is disposed as soon as the role is read. Under UAC, an unelevated
        // administrator token reports false, so Eleve follows elevation.
        bool admin;
        {
            using WindowsIdentity identite=WindowsIdentity.GetCurrent();
            admin=new WindowsPrincipal(identite).IsInRole(
                WindowsBuiltInRole.Administrator);
        }
        // DossierDesProfils is the parent of the profile, for example C:\Users for
        // C:\Users\joueur. DossierDeLExecutable is the folder of the full launcher path, or null
        // when that path is empty. Without a local application data folder, DossiersDuLauncher
        // holds only the data folder.
        return new InstallContext
        {
            CheminsWindows=true,
            Eleve=admin,
            Lecteur=lecteur,
            FormatDuLecteur=format,
            LecteurSubstitue=IsSubstituteTarget(GetDosDeviceTarget(chemin)),
            PointDeReparse=resolu,
            DossiersSysteme=
            [
                ..from dossier in dossiersSystemes
                where!string.IsNullOrEmpty(dossier)
                select dossier
            ],
            DossierDesProfils=string.IsNullOrEmpty(dossierDuProfil)
                              ?null
                              :Path.GetDirectoryName(dossierDuProfil),
            ProfilDeCeCompte=string.IsNullOrEmpty(dossierDuProfil)
                             ?null
                             :dossierDuProfil,
            DossiersSynchronises=
            [
                ..from dossier in dossiersVirtualStore
                where!string.IsNullOrEmpty(dossier)
                select dossier
            ],
            DossierDeLExecutable=string.IsNullOrEmpty(chemins.CheminDuLauncher)
                                 ?null
                                 :Path.GetDirectoryName(Path.GetFullPath(chemins.CheminDuLauncher)),
            DossiersDuLauncher=string.IsNullOrEmpty(dossierLocal)
                               ?new string[]{chemins.DossierDeDonnees}
                               :DistinctPaths(chemins.DossierDeDonnees,dossierLocal,LauncherConstants.AppDataFolderName),
            RacineActuelle=chemins.RacineActuelle,
            TemoinAuDessus=temoinAuDessus,
        };
    }
}
/// <summary>
/// Pairs a path with the reason it was refused; a null Refus means the path is accepted.
/// </summary>
public sealed record PathAcceptance(string Chemin,RefusalReason Refus)
{
    public bool Accepte
    {
        get=>Refus==null;
    }
}
