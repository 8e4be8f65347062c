/*
 * Stores the window's client size as two whole numbers in a small text file inside a profile
 * folder, and reads it back. Loading goes through ParseSize and saving through FormatSize, so both
 * directions share the 1 to MaxDimension range. Restore captures the live window and passes it to
 * Save only when ToRestorableSize accepts it. The file path is fixed once in the constructor.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Launcher;
using Launcher.Core;
using Resources;

namespace Localization
{
    /// <summary>
    /// Remembers the size of the window in a small text file of the profile.
    /// </summary>
    public sealed class WindowStateStore
    {
        public const string WindowFileName = "fenetre.txt";
        public const int MaxReadBytes = 64;
        public const int MaxDimension = 16384;

        private readonly string dossier;
        private readonly string chemin;

        public WindowStateStore(string dossier)
        {
            // A null, empty or blank folder is rejected here, so Path.Combine below always gets a
            // base to join.
            ArgumentException.ThrowIfNullOrWhiteSpace(dossier, StringTable.StringSlot897());
            this.dossier = dossier;
            chemin = Path.Combine(dossier, StringTable.GetString1581());
        }

        public string Dossier => dossier;

        public string Chemin => chemin;

        public static WindowStateStore CreateDefault()
        {
            return new WindowStateStore(ProfileFolders.CreateDefault().ChooseExistingFolder(StringTable.GetString1581()));
        }

        public Dimensions? LoadSavedSize()
        {
            // Only the first MaxReadBytes (64) bytes are requested, which is enough for two
            // numbers. A blank or malformed result becomes null through ParseSize.
            return ParseSize(FileStore.ReadHead(Chemin, MaxReadBytes, StringTable.SizeReadContext()));
        }

        public bool Save(Dimensions taille)
        {
            string texte = FormatSize(taille);
            // Nothing is written when the size is out of range. Save returns false in that case
            // and when the atomic write fails, and it logs only on success.
            if (texte == null || !FileStore.WriteAtomically(Dossier, StringTable.GetString1581(), texte, StringTable.SizeWriteContext()))
            {
                return false;
            }

            Logger.Courant.Info(StringTable.SizeSavedPrefix() + texte + StringTable.SizeSavedInfix() + StringTable.GetString1581() + StringTable.CachedString17());
            return true;
        }

        public void Restore(Window fenetre, bool memoriser)
        {
            ArgumentNullException.ThrowIfNull(fenetre, StringTable.ResolveString3200());
            // Restore writes the window's current client size rather than applying one. Minimised,
            // maximised or full-screen windows are skipped, so that size never overwrites the
            // normal one.
            Dimensions? taille = ToRestorableSize(memoriser, fenetre.WindowState, new Dimensions(fenetre.ClientSize.Width, fenetre.ClientSize.Height));
            if (taille is Dimensions aEnregistrer)
            {
                Save(aEnregistrer);
            }
        }

        public static Dimensions? ToRestorableSize(bool memoriser, WindowState etat, Dimensions taille)
        {
            if (!memoriser || etat != WindowState.Normal || !taille.Valide)
            {
                return null;
            }

            return taille;
        }

        public static Dimensions? ParseSize(string texte)
        {
            if (string.IsNullOrWhiteSpace(texte))
            {
                return null;
            }

            // NumberStyles.None accepts digits only, so signs and separators fail, while extra
            // spaces between the two numbers are tolerated. For example, "1280  720" gives
            // 1280x720, but "-5 720" and "0 720" give null.
            string[] parties = texte.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parties.Length != 2
                || !int.TryParse(parties[0], NumberStyles.None, CultureInfo.InvariantCulture, out int largeur)
                || !int.TryParse(parties[1], NumberStyles.None, CultureInfo.InvariantCulture, out int hauteur)
                || largeur < 1 || hauteur < 1
                || largeur > MaxDimension || hauteur > MaxDimension)
            {
                return null;
            }

            return new Dimensions(largeur, hauteur);
        }

        public static string FormatSize(Dimensions taille)
        {
            if (!taille.Valide)
            {
                return null;
            }

            // Values are rounded before the range check, so 1279.6 is stored as 1280, while 0.4
            // rounds to 0 and is refused.
            int largeur = (int)Math.Round(taille.Largeur);
            int hauteur = (int)Math.Round(taille.Hauteur);
            if (largeur >= 1 && hauteur >= 1 && largeur <= MaxDimension && hauteur <= MaxDimension)
            {
                return string.Format(CultureInfo.InvariantCulture, StringTable.SizeFormat(), largeur, hauteur);
            }

            return null;
        }
    }
}
