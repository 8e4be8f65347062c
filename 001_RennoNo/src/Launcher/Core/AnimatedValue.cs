namespace Launcher.Core;

/// <summary>
/// Valeur qui rejoint sa cible pas a pas selon une courbe adoucie.
/// </summary>
public sealed class AnimatedValue
{
    private double depart;
    private long duree;
    private long ecoule;

    /// <summary>
    /// Enregistre la valeur immobile au depart.
    /// </summary>
    public AnimatedValue(double valeur)
    {
        Valeur = valeur;
        Cible = valeur;
        depart = valeur;
    }

    /// <summary>
    /// Valeur instantanee.
    /// </summary>
    public double Valeur { get; private set; }

    /// <summary>
    /// Cible de la transition courante.
    /// </summary>
    public double Cible { get; private set; }

    /// <summary>
    /// Vrai tant que le compteur n'a pas atteint la duree copiee.
    /// </summary>
    public bool EnMouvement => ecoule < duree;

    /// <summary>
    /// Oublie l'ancienne branche et prend la valeur observee comme nouveau depart.
    /// </summary>
    public void Start(double cible, long millisecondes)
    {
        depart = Valeur;
        Cible = cible;
        duree = Math.Max(0, millisecondes);
        ecoule = 0;
        if (duree == 0)
            Valeur = cible;
    }

    /// <summary>
    /// Avance d'un pas et rend la nouvelle valeur.
    /// </summary>
    public double Step()
    {
        if (ecoule >= duree)
        {
            Valeur = Cible;
            return Valeur;
        }

        ecoule++;
        Valeur = ecoule == duree
            ? Cible
            : depart + ((Cible - depart) * Easing.EaseInOut(ecoule / (double)duree));
        return Valeur;
    }
}
