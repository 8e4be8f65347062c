using System;
using System.IO;
using Launcher;
using Launcher.Core;

namespace Buffers;

/// <summary>
/// Le choix du joueur pour le pointeur : les curseurs dorés du lanceur, ou ceux du poste. Le choix
/// se garde dans un petit fichier du profil ; la fenêtre l'applique par <see cref="CursorOverlay"/>.
/// </summary>
public sealed class PointerController
{
    /// <summary>Le nom du fichier du choix.</summary>
    public const string FileName = "pointeur.txt";

    public const string GoldenValue = "dore";

    public const string SystemValue = "systeme";

    private readonly string? chemin;
    private bool dore;

    private PointerController(string? chemin, bool dore)
    {
        this.chemin = chemin;
        this.dore = dore;
    }

    /// <summary>Levé quand le choix change.</summary>
    public event EventHandler? Change;

    /// <summary>Vrai quand le joueur veut les curseurs dorés (le choix par défaut).</summary>
    public bool Dore => dore;

    /// <summary>Le fichier du choix ; <c>null</c> pour un choix qui ne se garde pas.</summary>
    public string? Chemin => chemin;

    /// <summary>Un choix sans fichier, doré.</summary>
    public static PointerController CreateEmpty() => new(null, true);

    /// <summary>Le choix du profil de l'usager.</summary>
    public static PointerController Create() => Load();

    /// <summary>Lit le choix gardé dans le profil de l'usager.</summary>
    public static PointerController Load()
        => Load(Path.Combine(ProfileFolders.CreateForCurrentUser().ChooseExistingFolder(FileName), FileName));

    /// <summary>Lit le choix gardé dans ce fichier ; sans fichier lisible, le pointeur est doré.</summary>
    public static PointerController Load(string chemin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chemin);
        bool dore = true;
        try
        {
            if (File.Exists(chemin))
                dore = !string.Equals(File.ReadAllText(chemin).Trim(), SystemValue, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Signaler("pointeur : choix illisible, curseurs dores", e);
        }
        return new PointerController(chemin, dore);
    }

    /// <summary>Pose le choix, le garde dans le fichier et prévient la fenêtre.</summary>
    public void SetGolden(bool valeur)
    {
        if (valeur == dore)
            return;

        dore = valeur;
        if (chemin is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
                File.WriteAllText(chemin, valeur ? GoldenValue : SystemValue);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Logger.Courant.Signaler("pointeur : choix non garde", e);
            }
        }
        Change?.Invoke(this, EventArgs.Empty);
    }
}
