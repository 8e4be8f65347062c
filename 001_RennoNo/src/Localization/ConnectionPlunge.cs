using System;

namespace Localization;

/// <summary>
/// Le compte rendu d'un plongeon de connexion : la page plonge une fois, le tableau de bord est
/// posé une fois, et la page ressort une fois quand elle a plongé.
/// </summary>
public sealed class ConnectionPlunge
{
    private readonly System.Action placeDashboard;
    private readonly System.Action plungePage;
    private readonly System.Action resurfacePage;
    private bool plungeStarted;
    private bool resurfaced;
    private readonly SceneTiming timing;
    private bool concluded;

    /// <param name="temps">Les premiers repères de la visite.</param>
    /// <param name="poserLeTableauDeBord">Pose l'apparition du tableau de bord.</param>
    /// <param name="plongerLaPage">Déclenche le plongeon de la page.</param>
    /// <param name="ressortirLaPage">Déclenche le retour de la page.</param>
    public ConnectionPlunge(SceneTiming temps, System.Action poserLeTableauDeBord, System.Action plongerLaPage, System.Action ressortirLaPage)
    {
        ArgumentNullException.ThrowIfNull(temps);
        ArgumentNullException.ThrowIfNull(poserLeTableauDeBord);
        ArgumentNullException.ThrowIfNull(plongerLaPage);
        ArgumentNullException.ThrowIfNull(ressortirLaPage);

        timing = temps;
        placeDashboard = poserLeTableauDeBord;
        plungePage = plongerLaPage;
        resurfacePage = ressortirLaPage;
    }

    /// <summary>
    /// Les premiers repères de la visite.
    /// </summary>
    public SceneTiming Temps
    {
        get
        {
            return timing;
        }
    }

    /// <summary>
    /// Vaut vrai dès que le tableau de bord est posé ; le plongeon ne démarre plus ensuite.
    /// </summary>
    public bool Conclue
    {
        get
        {
            return concluded;
        }

        private set
        {
            concluded = value;
        }
    }

    /// <summary>
    /// Déclenche le plongeon de la page, une seule fois et jamais après la conclusion.
    /// </summary>
    public void StartPlunge()
    {
        if (plungeStarted || Conclue)
        {
            return;
        }

        plungeStarted = true;

        plungePage();
    }

    /// <summary>
    /// Pose le tableau de bord puis, si la page a plongé, la fait ressortir ; idempotent.
    /// </summary>
    public void Conclude()
    {
        if (!Conclue)
        {
            Conclue = true;

            placeDashboard();
        }

        if (plungeStarted && !resurfaced)
        {
            resurfaced = true;

            resurfacePage();
        }
    }
}
