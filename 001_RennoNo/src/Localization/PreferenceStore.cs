/*
 * Keeps the on/off music preference as a short text file in a per-user folder. The file is read
 * through the path built by the constructor and written atomically by SaveState.
 */
using System;
using System.IO;
using Launcher;
using Launcher.Core;
using Resources;

namespace Localization;

public sealed class PreferenceStore
{
    public const int HeaderLength = 64;

    /// <summary>Le nom du fichier.</summary>
    public const string FileName = "musique.txt";

    public const string ActiveValue = "active";

    public const string MutedValue = "coupee";

    private readonly string folder;

    private readonly string filePath;

    public string Dossier => folder;

    public string Chemin => filePath;

    public PreferenceStore(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier, StringTable.StringSlot897());
        folder = dossier;
        filePath = Path.Combine(dossier, StringTable.PreferenceFileName());
    }

    public static PreferenceStore LoadDefault()
    {
        return new PreferenceStore(ProfileFolders.CreateForCurrentUser().ChooseExistingFolder(StringTable.PreferenceFileName()));
    }

    public bool IsActive()
    {
        // ReadHead gets HeaderLength (64) and a fallback value. Any content other than the muted
        // text, compared case-insensitively, counts as active.
        return !string.Equals(FileStore.ReadHead(Chemin, HeaderLength, StringTable.PreferenceFallback()), StringTable.MutedText(), StringComparison.OrdinalIgnoreCase);
    }

    public bool SaveState(bool ouverte)
    {
        string text = (ouverte ? StringTable.ActiveText() : StringTable.MutedText());
        // A failed write returns false without logging. On success the written value is logged.
        if (!FileStore.WriteAtomically(Dossier, StringTable.PreferenceFileName(), text, StringTable.PreferenceFileLabel()))
        {
            return false;
        }
        Logger.Courant.Info(StringTable.MusicLogPrefix() + text + StringTable.PreferenceSavedInfix() + StringTable.PreferenceFileName() + StringTable.CachedString17());
        return true;
    }
}
