global using Journal = Launcher.Logger;

using System.Text;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Le journal du launcher : un fichier texte où chaque ligne porte l'heure, le niveau et le message.
/// Le gestionnaire de plantage et le rejeu des rapports l'appellent <c>Journal</c> : c'est le même objet.
/// Les rapports fatals attendent dans le dossier <c>pending</c> à côté du fichier, jusqu'à leur envoi.
/// </summary>
public sealed class Logger
{
    private readonly object verrou = new();

    /// <summary>Le journal de ce processus ; <c>Program.Main</c> le pose avant toute autre étape.</summary>
    public static Logger Courant { get; set; } = new(GetDefaultPath());

    public Logger(string chemin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chemin);
        Chemin = chemin;
    }

    /// <summary>Le fichier du journal.</summary>
    public string Chemin { get; }

    /// <summary>Le dossier des rapports fatals pas encore publiés.</summary>
    public string DossierEnAttente => Path.Combine(Path.GetDirectoryName(Chemin)!, "pending");

    /// <summary><c>%LOCALAPPDATA%\&lt;dossier de données&gt;\logs\launcher.log</c>.</summary>
    public static string GetDefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LauncherConstants.AppDataFolderName, "logs", "launcher.log");

    public void Log(string message, Exception? exception = null) => Ecrire("INFO", message, exception);
    public void Info(string message, Exception? exception = null) => Ecrire("INFO", message, exception);
    public void Informer(string message, Exception? exception = null) => Ecrire("INFO", message, exception);
    public void Debug(string message, Exception? exception = null) => Ecrire("DEBUG", message, exception);
    public void Warn(string message, Exception? exception = null) => Ecrire("WARN", message, exception);
    public void Warning(string message, Exception? exception = null) => Ecrire("WARN", message, exception);
    public void Avertir(string message, Exception? exception = null) => Ecrire("WARN", message, exception);
    public void Signaler(string message, Exception? exception) => Ecrire("WARN", message, exception);
    public void LogError(string message, Exception? exception) => Ecrire("ERROR", message, exception);
    public void Erreur(string message, Exception? exception) => Ecrire("ERROR", message, exception);

    /// <summary>
    /// Consigne une exception qui termine le processus, et garde son rapport dans <see cref="DossierEnAttente"/>
    /// pour que le prochain lancement le publie.
    /// </summary>
    public void EnregistrerFatal(Exception exception, string contexte)
    {
        Ecrire("FATAL", contexte, exception);
        try
        {
            Directory.CreateDirectory(DossierEnAttente);
            string fichier = Path.Combine(DossierEnAttente, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.json");
            File.WriteAllText(fichier, JsonSerializer.Serialize(ReportPayload.Construire(exception, contexte, isTerminating: true)), Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ecrire("ERROR", "Rapport fatal non conservé", e);
        }
    }

    /// <summary>Les rapports fatals en attente, du plus ancien au plus récent.</summary>
    public IEnumerable<string> LirePending()
    {
        if (!Directory.Exists(DossierEnAttente))
            return [];
        return Directory.GetFiles(DossierEnAttente, "*.json").Order(StringComparer.Ordinal).ToArray();
    }

    private void Ecrire(string niveau, string message, Exception? exception)
    {
        var ligne = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(" [").Append(niveau).Append("] ")
            .Append(message);
        if (exception != null)
            ligne.AppendLine().Append(exception);
        ligne.AppendLine();
        lock (verrou)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Chemin)!);
                File.AppendAllText(Chemin, ligne.ToString(), Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Un journal illisible ne doit jamais faire échouer l'appelant.
            }
        }
    }
}
