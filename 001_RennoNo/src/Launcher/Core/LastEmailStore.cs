/*
 * What the launcher keeps between runs for signing in: the refresh token of the last session and the
 * last email address typed at login, one small file each under the user's local application data
 * (RennoNo folder). An older launcher kept them under the roaming application data: MigrateLegacyAddress
 * moves them over once. Write and read failures count as "nothing kept" and never throw.
 * (RennoNo/Services/TokenStore.cs is an older version of this store.)
 */
using System.Text;

namespace Launcher.Core;

/// <summary>Jeton de rafraîchissement et dernier courriel conservés sur le poste.</summary>
public sealed class LastEmailStore
{
    private const string FichierDuJeton = LauncherConstants.RefreshTokenFileName;
    private const string FichierDuCourriel = "dernier-courriel.txt";

    private readonly string _dossier;
    private readonly string _ancienDossier;

    public LastEmailStore(string? dossier = null)
    {
        _dossier = dossier ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennoNo");
        _ancienDossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoNo");
    }

    public bool TryReadToken(out string? jeton)
    {
        jeton = Lire(FichierDuJeton);
        return !string.IsNullOrEmpty(jeton);
    }

    /// <summary>Remplace le jeton gardé ; faux si l'écriture a échoué.</summary>
    public bool TryWriteToken(string jeton) => Ecrire(FichierDuJeton, jeton);

    /// <summary>Oublie le jeton gardé.</summary>
    public void DeleteToken() => Effacer(Path.Combine(_dossier, FichierDuJeton));

    /// <summary>Oublie le jeton gardé, ici comme à l'ancienne adresse.</summary>
    public void DeleteAllTokens()
    {
        DeleteToken();
        if (!string.Equals(_ancienDossier, _dossier, StringComparison.Ordinal))
        {
            Effacer(Path.Combine(_ancienDossier, FichierDuJeton));
        }
    }

    public string? ReadLastEmail() => Lire(FichierDuCourriel);

    public bool WriteLastEmail(string email) => Ecrire(FichierDuCourriel, email.Trim());

    /// <summary>Amène ici ce que gardait l'ancienne adresse, sans écraser ce qui est déjà là.</summary>
    public void MigrateLegacyAddress()
    {
        if (string.Equals(_ancienDossier, _dossier, StringComparison.Ordinal))
        {
            return;
        }

        foreach (string nom in new[] { FichierDuJeton, FichierDuCourriel })
        {
            string ancien = Path.Combine(_ancienDossier, nom);
            try
            {
                if (!File.Exists(ancien))
                {
                    continue;
                }
                Directory.CreateDirectory(_dossier);
                string nouveau = Path.Combine(_dossier, nom);
                if (File.Exists(nouveau))
                {
                    File.Delete(ancien);
                }
                else
                {
                    File.Move(ancien, nouveau);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // L'ancienne adresse reste telle quelle : on réessaiera au prochain démarrage.
            }
        }
    }

    private string? Lire(string nom)
    {
        try
        {
            string chemin = Path.Combine(_dossier, nom);
            return File.Exists(chemin) ? File.ReadAllText(chemin, Encoding.UTF8).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private bool Ecrire(string nom, string texte)
    {
        try
        {
            Directory.CreateDirectory(_dossier);
            File.WriteAllText(Path.Combine(_dossier, nom), texte, Encoding.UTF8);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Effacer(string chemin)
    {
        try
        {
            File.Delete(chemin);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
