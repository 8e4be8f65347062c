/*
 * Keeps a saved language choice in a small text file inside a per-user folder. The constructor
 * fixes the folder and the file path built from it. Reading rejects files over the byte cap,
 * decodes the rest as UTF-8 and hands the text to the preference parser, falling back to the
 * automatic preference when the file is oversized, missing or unreadable. Writing puts the code
 * into a uniquely named temporary file in the same folder and then moves it over the target, so
 * the target is replaced in one step rather than written in place.
 */
using Launcher.Core;
using Localization;
using RennoNo.Localization;
using System;
using System.IO;
using System.Text;

namespace Launcher;

public sealed class LanguageFile
{
    public const string LanguageFileName = "langue.txt";

    /// <summary>
    /// Files larger than this are ignored entirely rather than truncated.
    /// </summary>
    public const int MaxLanguageFileBytes = 64;

    private readonly string dossierValue;

    private readonly string cheminValue;

    public string Dossier => dossierValue;

    public string Chemin => cheminValue;

    public LanguageFile(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier, "dossier");
        dossierValue = dossier;
        cheminValue = Path.Combine(dossier, LanguageFileName);
    }

    public static LanguageFile CreateDefault()
    {
        return new LanguageFile(ProfileFolders.CreateForCurrentUser().ChooseExistingFolder(LanguageFileName));
    }

    public PreferenceDeLangue ReadLanguagePreference()
    {
        try
        {
            using FileStream fileStream = new FileStream(Chemin, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The length is checked before reading: a 65-byte file is rejected, while one of
            // exactly 64 bytes is read.
            if (fileStream.Length > MaxLanguageFileBytes)
            {
                Logger.Courant.Signaler($"{LanguageFileName} depasse {MaxLanguageFileBytes} octets; preference automatique appliquee.", null);
                return PreferenceDeLangue.Automatique;
            }

            byte[] octets = new byte[MaxLanguageFileBytes];
            int i;
            int lus;
            // Read may return fewer bytes than requested, so this loop keeps reading until the
            // buffer is full or the stream ends; i ends as the total read. For a 5-byte file, the
            // first read returns 5, the next returns 0, and i is 5.
            for (i = 0; i < octets.Length; i += lus)
            {
                lus = fileStream.Read(octets, i, octets.Length - i);
                if (lus <= 0)
                {
                    break;
                }
            }

            return LanguagePreference.ParsePreference(Encoding.UTF8.GetString(octets, 0, i));
        }
        catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
        {
            // A missing file or folder yields the automatic preference without logging anything.
            return PreferenceDeLangue.Automatique;
        }
        catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
        {
            Logger.Courant.Signaler("Unable to read the saved language preference. Automatic preference applied.", ex2);
            return PreferenceDeLangue.Automatique;
        }
    }

    public bool WriteLanguagePreference(PreferenceDeLangue preference)
    {
        // The temporary name starts with a dot and carries 32 hex digits from a new GUID, so
        // concurrent writers never share a temporary file.
        string temporaire = Path.Combine(Dossier, "." + LanguageFileName + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            Directory.CreateDirectory(Dossier);
            // No byte-order mark is written, so the file holds only the code's bytes.
            File.WriteAllText(temporaire, LanguagePreference.ToCode(preference), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporaire, Chemin, overwrite: true);
            Logger.Courant.Informer($"Language preference recorded: {LanguagePreference.ToCode(preference)} to {LanguageFileName}.");
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Courant.Signaler("Unable to save the language preference.", ex);
            // Cleanup is best effort: a failed delete is swallowed so that false is still
            // returned. Other exception types from the steps above propagate to the caller.
            try
            {
                File.Delete(temporaire);
            }
            catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
            {
            }

            return false;
        }
    }
}
