using System.Globalization;
using RennoNo.Services;

namespace Launcher.Core;

/// <summary>
/// Les panneaux repliés du tableau de bord, gardés d'une session à l'autre dans un fichier du
/// profil.
/// </summary>
public sealed class PanelStore
{
    /// <summary>Le fichier du profil qui garde les panneaux.</summary>
    public const string NomDuFichier = "panneaux.txt";

    private readonly string? _fichier;
    private PanneauxDuTableau _panneaux;

    internal PanelStore(string? fichier)
    {
        _fichier = fichier;
        try
        {
            if (fichier is not null && File.Exists(fichier)
                && int.TryParse(File.ReadAllText(fichier).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var lus))
            {
                _panneaux = (PanneauxDuTableau)lus & (PanneauxDuTableau.Pilote | PanneauxDuTableau.Journal | PanneauxDuTableau.Gauche);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Warn(ex.Message, ex);
        }
    }

    /// <summary>Un magasin sans fichier : rien n'est gardé.</summary>
    public static PanelStore CreateEmpty() => new(null);

    /// <summary>Le magasin du profil de l'utilisateur.</summary>
    public static PanelStore CreateDefault()
        => new(Path.Combine(ProfileFolders.CreateForCurrentUser().ChooseExistingFolder(NomDuFichier), NomDuFichier));

    public bool Has(PanneauxDuTableau panneau) => panneau != PanneauxDuTableau.None && _panneaux.HasFlag(panneau);

    /// <summary>Pose ou retire un panneau, puis garde l'ensemble.</summary>
    public void SetPanel(PanneauxDuTableau panneau, bool present)
    {
        _panneaux = present ? _panneaux | panneau : _panneaux & ~panneau;
        if (_fichier is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_fichier)!);
            File.WriteAllText(_fichier, ((int)_panneaux).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Warn(ex.Message, ex);
        }
    }
}
