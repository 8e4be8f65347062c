using System;
using SkiaSharp;

namespace App.Effects;

public readonly record struct BadgeLayout(
    float DemiLargeur,
    float Abord,
    float DemiLosange,
    float Air,
    float Filet,
    float Lueur,
    float Etincelle
)
{
    public const float BaseSize = 12f;

    public static BadgeLayout Create(float bord, float hauteurDuSousTitre, float filet, float valeurDUnFiletTypographique) =>
        new(
            DemiLargeur: bord / 2f,
            Abord: 0.75f * hauteurDuSousTitre,
            DemiLosange: 3f * valeurDUnFiletTypographique,
            Air: 2f * valeurDUnFiletTypographique,
            Filet: filet,
            Lueur: 9f * valeurDUnFiletTypographique,
            Etincelle: BaseSize * valeurDUnFiletTypographique
        );

    public float CentreDuLosange => DemiLargeur + Abord;
    public float DebutDuFilet => CentreDuLosange + DemiLosange + Air;
    public float DemiEtendue => DebutDuFilet + Filet + Lueur;

    /// <summary>
    /// Calcule la géométrie pour une largeur de titre donnée.
    /// Le filet peut être réduit si le titre est trop étroit.
    /// </summary>
    public static BadgeLayout FromTitle(
        TitleLayout disposition,
        float bord,
        float valeurDUnFiletTypographique
    )
    {
        // Facteur de réduction
        var facteur = (float)(
            disposition.CorpsSousTitre > 0
                ? disposition.CorpsPastille / disposition.CorpsSousTitre
                : 1.0
        );
            // Construction avec le facteur de rétrécissement appliqué aux valeurs dépendantes
            // de l'épaisseur du filet (la marge latérale 'bord' n'est pas rétrécie).
            var geom = new BadgeLayout(
                DemiLargeur: bord / 2f,
                Abord: 0.75f * (float)disposition.CorpsPastille * valeurDUnFiletTypographique,
                DemiLosange: 3f * valeurDUnFiletTypographique * facteur,
                Air: 2f * valeurDUnFiletTypographique * facteur,
                Filet: 0f, // placeholder, replaced below
                Lueur: 9f * valeurDUnFiletTypographique * facteur,
                Etincelle: BaseSize * valeurDUnFiletTypographique * facteur
            );

            var largeurDispo = (float)disposition.TitreLargeur * valeurDUnFiletTypographique / 2f;
            var filetMax = largeurDispo - geom.DebutDuFilet - geom.Lueur;
            var filetAdapté = MathF.Max(0f, MathF.Min((float)disposition.LongueurFilet * valeurDUnFiletTypographique * facteur, filetMax));

            // retourner nouvelle instance avec Filet déterminé
            return geom with { Filet = filetAdapté };
    }
}
