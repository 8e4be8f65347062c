namespace Launcher;

/// <summary>
/// Ce qui efface sur le disque : un fichier, ou un dossier devenu vide.
/// </summary>
public sealed class FileRemover
{
    private readonly Action<string> _effacerUnFichier;
    private readonly Action<string> _effacerUnDossierVide;

    /// <summary>Le disque du poste.</summary>
    public static FileRemover DuPoste { get; } = new(File.Delete, chemin => Directory.Delete(chemin, false));

    internal FileRemover(Action<string> effacerUnFichier, Action<string> effacerUnDossierVide)
    {
        _effacerUnFichier = effacerUnFichier;
        _effacerUnDossierVide = effacerUnDossierVide;
    }

    public void EffacerUnFichier(string chemin) => _effacerUnFichier(chemin);

    public void EffacerUnDossierVide(string chemin) => _effacerUnDossierVide(chemin);
}
