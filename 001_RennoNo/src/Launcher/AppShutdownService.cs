using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Launcher;

/// <summary>
/// La serrure d'une installation : un seul launcher la tient. Elle est un fichier ouvert sans partage
/// dans le dossier de données de l'installation ; la copie qui la tient écoute aussi un canal nommé
/// d'après ce dossier, où une seconde copie vient la prévenir avant de s'en aller. Prévenue, la
/// première remet sa fenêtre devant le joueur.
/// </summary>
public sealed class AppShutdownService : IDisposable
{
    private const byte Appel = 1;
    private const byte Reponse = 2;

    private readonly object verrouInterne = new();
    private readonly string cheminDeLaSerrure;
    private readonly string nomDuCanal;
    private FileStream? serrure;
    private CancellationTokenSource? ecoute;
    private Task? ecouteEnCours;

    private AppShutdownService(string cheminDeLaSerrure, string nomDuCanal)
    {
        this.cheminDeLaSerrure = cheminDeLaSerrure;
        this.nomDuCanal = nomDuCanal;
    }

    /// <summary>Vrai pour la copie qui tient la serrure.</summary>
    public bool EstPremiere { get; private set; }

    /// <summary>Essaie de prendre la serrure de l'installation <paramref name="profil"/>.</summary>
    public static AppShutdownService Acquire(string profil)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(profil);
        string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profil);
        Directory.CreateDirectory(dossier);
        string empreinte = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dossier))))[..16];
        var service = new AppShutdownService(Path.Combine(dossier, "launcher.lock"), "RennoNo-" + empreinte);
        service.EstPremiere = service.Prendre();
        return service;
    }

    /// <summary>
    /// Prévient la copie qui tient la serrure ; vrai si elle a répondu dans <paramref name="delai"/>.
    /// </summary>
    public bool SignalPrimary(TimeSpan delai)
    {
        try
        {
            using var canal = new NamedPipeClientStream(".", nomDuCanal, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            canal.Connect((int)delai.TotalMilliseconds);
            canal.WriteByte(Appel);
            canal.Flush();
            Task<int> lecture = canal.ReadAsync(new byte[1], 0, 1);
            return lecture.Wait(delai) && lecture.Result == 1;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or AggregateException)
        {
            Logger.Courant.Warn("Le launcher déjà ouvert n'a pas répondu", ex);
            return false;
        }
    }

    /// <summary>Ferme le launcher : l'écoute cesse et la vie de bureau d'Avalonia se termine.</summary>
    public void Shutdown()
    {
        CesserDEcouter();
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>Rend la serrure, pour qu'une nouvelle version du launcher puisse la prendre.</summary>
    public void ReleaseSlot()
    {
        lock (verrouInterne)
        {
            CesserDEcouter();
            serrure?.Dispose();
            serrure = null;
        }
    }

    /// <summary>Reprend la serrure rendue par <see cref="ReleaseSlot"/>, si personne ne l'a prise.</summary>
    public void ResumeSlot()
    {
        lock (verrouInterne)
        {
            if (serrure is null && EstPremiere && !Prendre())
            {
                Logger.Courant.Warn("La serrure de l'installation n'a pas pu être reprise.");
            }
        }
    }

    public void Dispose() => ReleaseSlot();

    private bool Prendre()
    {
        try
        {
            serrure = new FileStream(cheminDeLaSerrure, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        ecoute = new CancellationTokenSource();
        ecouteEnCours = EcouterAsync(ecoute.Token);
        return true;
    }

    /// <summary>Arrête l'écoute et attend que le canal soit fermé, pour qu'un autre puisse le rouvrir.</summary>
    private void CesserDEcouter()
    {
        ecoute?.Cancel();
        ecouteEnCours?.Wait(TimeSpan.FromSeconds(2));
        ecoute = null;
        ecouteEnCours = null;
    }

    private async Task EcouterAsync(CancellationToken arret)
    {
        while (!arret.IsCancellationRequested)
        {
            try
            {
                await using var canal = new NamedPipeServerStream(nomDuCanal, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await canal.WaitForConnectionAsync(arret).ConfigureAwait(false);
                var octet = new byte[1];
                if (await canal.ReadAsync(octet, arret).ConfigureAwait(false) == 1 && octet[0] == Appel)
                {
                    Logger.Courant.Info("Une seconde copie du launcher a prévenu celle-ci.");
                    RamenerLaFenetre();
                    canal.WriteByte(Reponse);
                    canal.Flush();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                // Le canal d'avant n'est peut-être pas encore fermé : on réessaie un peu plus tard.
                Logger.Courant.Warn("Canal du launcher interrompu", ex);
                try { await Task.Delay(200, arret).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private static void RamenerLaFenetre()
    {
        if (Application.Current is null)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: Localization.IFrontWindow fenetre })
            {
                fenetre.Raise();
            }
        });
    }
}
