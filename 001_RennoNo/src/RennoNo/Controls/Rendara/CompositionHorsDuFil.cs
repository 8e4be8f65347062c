using System;
using System.Threading;
using System.Threading.Tasks;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Une composition lancée hors du fil d’affichage, dont on ne prend le
/// résultat qu’au tic d’après, une fois l’envoi tombé.
///
/// Elle tourne en tâche de fond. On attend la fin de l’envoi en cours avant
/// d’en lancer un nouveau, et le fil d’affichage n’attend jamais.
/// </summary>
public sealed class CompositionHorsDuFil<T> where T : class
{
    private readonly Func<Action, Task> _lancer;
    private readonly Action _quandFinie;
    private readonly Action<T>? _liberer;

    private Envoi? _enCours;

    public CompositionHorsDuFil(Func<Action, Task> lancer, Action quandFinie, Action<T>? liberer)
    {
        ArgumentNullException.ThrowIfNull(quandFinie);
        _lancer = lancer ?? SurUnFilDeFond;
        _quandFinie = quandFinie;
        _liberer = liberer;
    }

    public bool EnCours => _enCours is not null;

    /// <summary>
    /// Le nombre de lancers depuis le début, perdus ou non.
    /// </summary>
    public int Lancees { get; private set; }

    /// <summary>
    /// Lance la composition, si aucune n’est en cours.
    /// </summary>
    public bool Lancer(Func<T> composer)
    {
        ArgumentNullException.ThrowIfNull(composer);
        if (_enCours is not null) return false;
        var envoi = new Envoi(_quandFinie);
        _enCours = envoi;
        Lancees++;

        Task tache;
        try
        {
            // Le travail pose le résultat ; le maître n’est prévenu
            // qu’une fois la tâche finie.
            tache = _lancer(() => Composer(envoi, composer));
        }
        catch (Exception ex)
        {
            // Un hôte peut refuser la tâche : l’envoi finit alors en erreur.
            envoi.Erreur = ex;
            tache = Task.CompletedTask;
        }

        envoi.Tache = tache;
        // Synchrone : le maître est prévenu dès la fin du calcul, sans
        // attendre un passage par l’ordonnanceur.
        if (!tache.IsCompleted)
            tache.ContinueWith(static (_, etat) => ((Envoi)etat!).Prevenir(),
                envoi, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return true;
    }

    /// <summary>
    /// Prend le résultat si la composition est finie. Sans erreur, le
    /// résultat peut rester vide quand le composeur n’a rien rendu.
    /// </summary>
    public bool Recueillir(out T? resultat, out Exception? erreur)
    {
        resultat = null;
        erreur = null;
        var envoi = _enCours;
        if (envoi is null || !envoi.Tache.IsCompleted) return false;
        _enCours = null;
        resultat = envoi.Prendre();
        erreur = envoi.Erreur;
        return true;
    }

    /// <summary>
    /// Lâche la composition attendue, terminée ou non. Une tâche encore en
    /// vol tient l’envoi : elle y libère elle-même son image, ou y renonce
    /// dès le départ.
    /// </summary>
    public void Abandonner()
    {
        var envoi = _enCours;
        if (envoi is null) return;
        _enCours = null;
        var image = envoi.Abandonner();
        if (image is not null) _liberer?.Invoke(image);
    }

    private static Task SurUnFilDeFond(Action travail) => Task.Run(travail);

    private void Composer(Envoi envoi, Func<T> composer)
    {
        if (envoi.EstAbandonne) return;
        T? image;
        try
        {
            image = composer();
        }
        catch (Exception ex)
        {
            envoi.Erreur = ex;
            return;
        }
        if (image is null) return;
        var aUsage = envoi.Garder(image);
        if (aUsage is not null) _liberer?.Invoke(aUsage);
    }

    /// <summary>
    /// Un envoi en deux temps : le travail le pose, le maître le prend.
    /// </summary>
    private sealed class Envoi
    {
        private readonly Action _quandFinie;
        private T? _resultat;
        private int _abandonne;

        public Task Tache { get; set; } = Task.CompletedTask;

        public Envoi(Action quandFinie) => _quandFinie = quandFinie;

        public Exception? Erreur { get; set; }
        public bool EstAbandonne => Volatile.Read(ref _abandonne) != 0;

        /// <summary>
        /// Pose le résultat ; rend l’image s’il faut la libérer à la place,
        /// abandon arrivé avant la fin du travail.
        /// </summary>
        public T? Garder(T resultat)
        {
            Interlocked.Exchange(ref _resultat, resultat);
            // Un abandon arrivé pendant Garder est vu ici : l’image est
            // reprise pour être libérée.
            return EstAbandonne ? Prendre() : null;
        }

        public T? Prendre() => Interlocked.Exchange(ref _resultat, null);

        public T? Abandonner()
        {
            Interlocked.Exchange(ref _abandonne, 1);
            return Prendre();
        }

        public void Prevenir()
        {
            if (!EstAbandonne) _quandFinie();
        }
    }
}
