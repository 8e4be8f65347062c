using System.Text;

namespace Launcher.Core;

/// <summary>
/// Lit et écrit les raccourcis Windows (<c>.lnk</c>, format Shell Link) : la cible est le chemin
/// local porté par le bloc LinkInfo, le nom et le dossier de travail vont dans les chaînes du lien.
/// </summary>
public static class ShortcutReader
{
    private const int TailleDEnTete = 0x4C;
    private const uint AvecListeDIdentifiants = 0x1, AvecLinkInfo = 0x2, AvecNom = 0x4, AvecCheminRelatif = 0x8,
        AvecDossierDeTravail = 0x10, EnUnicode = 0x80;
    private const uint VolumeEtCheminLocal = 0x1;
    private static readonly Guid ClasseDuLien = new("00021401-0000-0000-C000-000000000046");

    /// <summary>La cible du raccourci <paramref name="raccourci"/> ; vide s'il n'en porte aucune de locale.</summary>
    public static string LireLaCible(string raccourci)
    {
        byte[] octets = File.ReadAllBytes(raccourci);
        if (octets.Length < TailleDEnTete || BitConverter.ToInt32(octets, 0) != TailleDEnTete || new Guid(octets.AsSpan(4, 16)) != ClasseDuLien)
        {
            throw new ArgumentException("Ce fichier n'est pas un raccourci.", nameof(raccourci));
        }
        uint drapeaux = BitConverter.ToUInt32(octets, 20);
        int position = TailleDEnTete;
        if ((drapeaux & AvecListeDIdentifiants) != 0)
        {
            position += 2 + BitConverter.ToUInt16(octets, position);
        }
        if ((drapeaux & AvecLinkInfo) != 0)
        {
            int taille = BitConverter.ToInt32(octets, position);
            int tailleDEnTete = BitConverter.ToInt32(octets, position + 4);
            if ((BitConverter.ToUInt32(octets, position + 8) & VolumeEtCheminLocal) != 0)
            {
                return tailleDEnTete >= 0x24
                    ? LireUnicode(octets, position + BitConverter.ToInt32(octets, position + 28)) + LireUnicode(octets, position + BitConverter.ToInt32(octets, position + 32))
                    : LireAnsi(octets, position + BitConverter.ToInt32(octets, position + 16)) + LireAnsi(octets, position + BitConverter.ToInt32(octets, position + 24));
            }
            position += taille;
        }
        if ((drapeaux & AvecNom) != 0)
        {
            position = SauterUneChaine(octets, position, drapeaux);
        }
        if ((drapeaux & AvecCheminRelatif) != 0)
        {
            int caracteres = BitConverter.ToUInt16(octets, position);
            string relatif = (drapeaux & EnUnicode) != 0
                ? Encoding.Unicode.GetString(octets, position + 2, caracteres * 2)
                : Encoding.Latin1.GetString(octets, position + 2, caracteres);
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(raccourci))!, relatif));
        }
        return string.Empty;
    }

    /// <summary>
    /// Fait de <paramref name="raccourci"/> un raccourci vers <paramref name="cible"/>, décrit par
    /// <paramref name="description"/>. Vrai quand le raccourci est écrit.
    /// </summary>
    public static bool IsShortcutTo(string raccourci, string cible, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raccourci);
        ArgumentException.ThrowIfNullOrWhiteSpace(cible);
        string temporaire = raccourci + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(raccourci))!);
            File.WriteAllBytes(temporaire, Ecrire(Path.GetFullPath(cible), description ?? string.Empty));
            File.Move(temporaire, raccourci, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Courant.Warn($"Raccourci {raccourci} non écrit", ex);
            try { File.Delete(temporaire); } catch (IOException) { }
            return false;
        }
    }

    private static byte[] Ecrire(string cible, string description)
    {
        using var flux = new MemoryStream();
        using var ecrivain = new BinaryWriter(flux);
        uint drapeaux = AvecLinkInfo | AvecDossierDeTravail | EnUnicode | (description.Length > 0 ? AvecNom : 0);
        ecrivain.Write(TailleDEnTete);
        ecrivain.Write(ClasseDuLien.ToByteArray());
        ecrivain.Write(drapeaux);
        ecrivain.Write(0x20u);                 // FILE_ATTRIBUTE_ARCHIVE
        ecrivain.Write(new byte[24]);          // dates de création, d'accès et d'écriture
        ecrivain.Write(0u);                    // taille du fichier
        ecrivain.Write(0);                     // index de l'icône
        ecrivain.Write(1u);                    // SW_SHOWNORMAL
        ecrivain.Write(new byte[12]);          // touche de raccourci et réservés

        byte[] ansi = Encoding.Latin1.GetBytes(cible + "\0");
        byte[] unicode = Encoding.Unicode.GetBytes(cible + "\0");
        const int enTete = 0x24, volume = 0x11;
        int cheminLocal = enTete + volume, suffixe = cheminLocal + ansi.Length;
        int cheminUnicode = suffixe + 1, suffixeUnicode = cheminUnicode + unicode.Length;
        ecrivain.Write(suffixeUnicode + 2);    // taille du bloc LinkInfo
        ecrivain.Write(enTete);
        ecrivain.Write(VolumeEtCheminLocal);
        ecrivain.Write(enTete);
        ecrivain.Write(cheminLocal);
        ecrivain.Write(0);                     // pas de lien réseau
        ecrivain.Write(suffixe);
        ecrivain.Write(cheminUnicode);
        ecrivain.Write(suffixeUnicode);
        ecrivain.Write(volume);
        ecrivain.Write(3u);                    // DRIVE_FIXED
        ecrivain.Write(0u);                    // numéro de série
        ecrivain.Write(0x10);                  // étiquette juste après
        ecrivain.Write((byte)0);
        ecrivain.Write(ansi);
        ecrivain.Write((byte)0);
        ecrivain.Write(unicode);
        ecrivain.Write((short)0);

        if (description.Length > 0)
        {
            EcrireUneChaine(ecrivain, description);
        }
        EcrireUneChaine(ecrivain, Path.GetDirectoryName(cible) ?? string.Empty);
        ecrivain.Write(0);                     // bloc de fin
        ecrivain.Flush();
        return flux.ToArray();
    }

    private static void EcrireUneChaine(BinaryWriter ecrivain, string texte)
    {
        ecrivain.Write((ushort)texte.Length);
        ecrivain.Write(Encoding.Unicode.GetBytes(texte));
    }

    private static int SauterUneChaine(byte[] octets, int position, uint drapeaux)
        => position + 2 + BitConverter.ToUInt16(octets, position) * ((drapeaux & EnUnicode) != 0 ? 2 : 1);

    private static string LireAnsi(byte[] octets, int debut)
    {
        int fin = Array.IndexOf(octets, (byte)0, debut);
        return Encoding.Latin1.GetString(octets, debut, fin - debut);
    }

    private static string LireUnicode(byte[] octets, int debut)
    {
        int fin = debut;
        while (octets[fin] != 0 || octets[fin + 1] != 0) fin += 2;
        return Encoding.Unicode.GetString(octets, debut, fin - debut);
    }
}
