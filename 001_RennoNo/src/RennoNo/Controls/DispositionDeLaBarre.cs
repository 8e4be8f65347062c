namespace RennoNo.Controls;

/// <summary>
/// Mesures d'entrée de la barre : largeur totale, retraits sur les bords, largeurs
/// souhaitées des trois zones (gauche, milieu, console à droite) et écart entre zones.
/// </summary>
/// <param name="DroiteEssentielle">
/// Largeur minimale de la console quand le milieu est prioritaire ; 0 pour ne jamais la réduire.
/// </param>
/// <param name="MilieuAuxPlaces">
/// Largeur jusqu'à laquelle le milieu peut encore grandir une fois sa largeur souhaitée atteinte ;
/// 0 pour ne pas le faire grandir.
/// </param>
public readonly record struct MesuresDeLaBarre(
    double Largeur,
    double RetraitGauche,
    double RetraitDroite,
    double Gauche,
    double Milieu,
    double MilieuEssentiel,
    double Droite,
    double Ecart,
    bool PrioriteAuMilieu,
    double DroiteEssentielle = 0,
    double MilieuAuxPlaces = 0);

/// <summary>
/// Les largeurs effectivement attribuées aux trois zones de la barre.
/// </summary>
public readonly record struct PlacesDeLaBarre(
    double Gauche,
    double PlaceDuMilieu,
    double Droite);

/// <summary>
/// Calcule les largeurs réelles des trois zones de la barre et la position horizontale
/// de la zone du milieu.
/// </summary>
public static class DispositionDeLaBarre
{
    /// <summary>
    /// Largeur de la zone gauche à laquelle elle peut être ramenée au profit du milieu
    /// sur un affichage large.
    /// </summary>
    public const double LigneDEtatAuMoins = 120;

    /// <summary>
    /// Largeur de barre à partir de laquelle l'affichage est considéré comme large.
    /// </summary>
    public const double LargeurOuLaLigneDEtatPasseAvant = 1000;

    /// <summary>
    /// La largeur de la console : sa largeur souhaitée, ou sa largeur essentielle quand le
    /// milieu est prioritaire sur un affichage étroit et que la zone gauche ne tient plus.
    /// </summary>
    public static double LargeurDeLaConsole(MesuresDeLaBarre m)
    {
        double essentielle = m.DroiteEssentielle > 0 ? Math.Min(m.DroiteEssentielle, m.Droite) : m.Droite;
        if (!m.PrioriteAuMilieu || m.Largeur >= LargeurOuLaLigneDEtatPasseAvant || essentielle >= m.Droite)
        {
            return m.Droite;
        }

        double milieu = Math.Max(0, m.Largeur - m.RetraitGauche - m.RetraitDroite);
        bool encoreLeLiens = Math.Max(0, milieu - m.Droite - (m.Droite > 0 ? m.Ecart : 0) - m.Ecart)
            - m.MilieuEssentiel + 0.5
            >= m.Gauche;
        return encoreLeLiens ? m.Droite : essentielle;
    }

    /// <summary>
    /// Répartit la place disponible entre la zone gauche et le milieu, une fois la console
    /// placée. Si le milieu n'atteint pas sa largeur essentielle, il est masqué.
    /// </summary>
    public static PlacesDeLaBarre Calculer(MesuresDeLaBarre m)
    {
        double droite = LargeurDeLaConsole(m);

        double milieu = Math.Max(0, m.Largeur - m.RetraitGauche - m.RetraitDroite);
        double disponible = Math.Max(0, milieu - droite - (droite > 0 ? m.Ecart : 0));
        double gaucheSeule = Math.Min(m.Gauche, disponible);
        double reste = Math.Max(0, disponible - m.Ecart);

        double placeDuMilieu;
        double gauche;
        if (m.PrioriteAuMilieu)
        {
            double gaucheReservee = m.Largeur < LargeurOuLaLigneDEtatPasseAvant
                ? m.Gauche
                : Math.Min(m.Gauche, LigneDEtatAuMoins);
            placeDuMilieu = Math.Min(m.Milieu, Math.Max(0, reste - gaucheReservee));
            if (placeDuMilieu < m.MilieuEssentiel)
            {
                placeDuMilieu = Math.Min(m.MilieuEssentiel, reste);
            }

            if (placeDuMilieu + 0.5 >= m.Milieu)
            {
                placeDuMilieu += Math.Clamp(
                    reste - placeDuMilieu - m.Gauche,
                    0,
                    Math.Max(0, m.MilieuAuxPlaces - m.Milieu));
            }

            gauche = Math.Min(m.Gauche, Math.Max(0, reste - placeDuMilieu));
        }
        else
        {
            gauche = gaucheSeule;
            placeDuMilieu = Math.Max(0, reste - gauche);
        }

        if (placeDuMilieu + 0.5 < m.MilieuEssentiel || placeDuMilieu <= 0)
        {
            return new PlacesDeLaBarre(gaucheSeule, 0, droite);
        }

        return new PlacesDeLaBarre(gauche, placeDuMilieu, droite);
    }

    /// <summary>
    /// L'abscisse du milieu : centré sur la barre, mais jamais avant la zone gauche ni
    /// au-delà de la console.
    /// </summary>
    public static double Abscisse(MesuresDeLaBarre m, double gaucheReelle, double milieuReel)
    {
        double auPlusTot = m.RetraitGauche + gaucheReelle + m.Ecart;
        double auPlusTard = m.Largeur - m.RetraitDroite - m.Droite - (m.Droite > 0 ? m.Ecart : 0) - milieuReel;
        double centre = (m.Largeur - milieuReel) / 2;
        return auPlusTard < auPlusTot ? auPlusTot : Math.Clamp(centre, auPlusTot, auPlusTard);
    }
}
