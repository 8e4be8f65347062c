using System;
using System.IO;
using System.Text;

namespace Launcher;

/// <summary>Les petits fichiers texte du profil : lus par leur tête, écrits d'un coup.</summary>
public static class FileStore
{
    /// <summary>
    /// Les <paramref name="octetsAuPlus"/> premiers octets du fichier, en UTF-8 ; vide quand le fichier
    /// manque ou ne se lit pas (la panne est notée au journal avec <paramref name="contexte"/>).
    /// </summary>
    public static string ReadHead(string chemin, int octetsAuPlus, string contexte)
    {
        try
        {
            if (!File.Exists(chemin))
                return string.Empty;
            using FileStream flux = new(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            byte[] tampon = new byte[Math.Max(0, octetsAuPlus)];
            int lus = 0;
            for (int n; lus < tampon.Length && (n = flux.Read(tampon, lus, tampon.Length - lus)) > 0;)
                lus += n;
            return Encoding.UTF8.GetString(tampon, 0, lus);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Signaler(contexte, e);
            return string.Empty;
        }
    }

    /// <summary>
    /// Écrit <paramref name="texte"/> dans <paramref name="nom"/> du dossier : d'abord dans un fichier
    /// provisoire du même dossier, qui prend ensuite sa place, pour qu'une écriture coupée ne laisse
    /// pas un fichier à moitié écrit ; le provisoire est effacé si la place n'est pas prise.
    /// </summary>
    /// <returns>Vrai quand le fichier est en place ; faux sinon (la panne est notée au journal).</returns>
    public static bool WriteAtomically(string dossier, string nom, string texte, string contexte)
    {
        string provisoire = Path.Combine(dossier, "." + nom + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            Directory.CreateDirectory(dossier);
            File.WriteAllText(provisoire, texte, new UTF8Encoding(false));
            File.Move(provisoire, Path.Combine(dossier, nom), overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Signaler(contexte, e);
            try
            {
                File.Delete(provisoire);
            }
            catch (Exception effacement) when (effacement is IOException or UnauthorizedAccessException)
            {
            }
            return false;
        }
    }
}
