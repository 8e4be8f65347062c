using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>
/// Seules adresses que l'interface délègue au navigateur du poste.
/// </summary>
/// <remarks>
/// Une URI peut arriver ici depuis des informations reçues du réseau :
/// aucune adresse n'est ouverte sans ce contrôle. <c>file</c>, <c>javascript</c>
/// ou un schéma inconnu ne quittent jamais le processus.
/// </remarks>
public static class ExternalLinkLauncher
{
    /// <summary>
    /// Une adresse est sûre si elle est du seul schéma <c>https</c>, absolue, exempte
    /// d'informations d'utilisateur et d'un port autre que celui du schéma.
    /// </summary>
    public static bool IsSafeHttpsUri(Uri? adresse)
    {
        if (adresse is null || adresse.IsAbsoluteUri is false)
        {
            return false;
        }

        // Une adresse absolue construite en code peut encore porter des espaces
        // ou du non-ASCII ; le constructeur direct ne les normalise pas, et
        // passés au lanceur du système ils seraient cités ou mal décodés.
        foreach (var caractere in adresse.OriginalString)
        {
            if (caractere is <= ' ' or >= (char)0x7F)
            {
                return false;
            }
        }

        return string.Equals(adresse.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(adresse.UserInfo)
            && adresse.IsDefaultPort;
    }

    /// <summary>Lance l'adresse par le lanceur donné, hors du fil de l'interface.</summary>
    public static Task<bool> LaunchAsync(ILauncher launcher, Uri? adresse)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(adresse);

        return Task.Run(() => launcher.LaunchUriAsync(adresse));
    }

    /// <summary>Routage par la fenêtre principale de l'application.</summary>
    private static async Task<bool> OuvrirDansFenetreAsync(Uri adresse, string libelle, string prefixeErreur)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } fenetre })
        {
            Logger.Courant.Avertir(Protocoles.LienIgnoreFenetreAbsente + libelle + Protocoles.PointFinal);
            return false;
        }

        try
        {
            if (await LaunchAsync(fenetre.Launcher!, adresse).ConfigureAwait(true))
            {
                return true;
            }

            Logger.Courant.Avertir(Protocoles.LienRoutageRepli + libelle + Protocoles.PointFinal);
            return false;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or IOException)
        {
            Logger.Courant.Avertir(prefixeErreur + Protocoles.LienRoutageEchec + libelle + Protocoles.PointFinal, exception);
            return false;
        }
    }

    /// <summary>Ouvre une adresse sûre dans le navigateur du poste.</summary>
    public static async Task<bool> OpenLinkAsync(Uri? adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);

        if (IsSafeHttpsUri(adresse) is false)
        {
            Logger.Courant.Avertir(Protocoles.LienRefusSchema + (adresse.IsAbsoluteUri ? adresse.Scheme : string.Empty) + Protocoles.PointFinalDuSchema);
            return false;
        }

        return await OuvrirDansFenetreAsync(adresse, StringTable.GetString4060() + adresse.Host, StringTable.GetString4061()).ConfigureAwait(true);
    }
}
