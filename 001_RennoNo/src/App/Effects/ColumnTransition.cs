/*
 * Holds entry and exit progress for both sides of a column transition, and splits them into
 * per-side ColumnSide values.
 */
using RennoNo.Effets;

namespace App.Effects
{
    public readonly record struct ColumnTransition(double Gauche, double Droite, double SortieGauche, double SortieDroite, bool Fondu, int NumeroGauche = -1, int NumeroDroite = -1, MouvementDUneColonne NatureGauche = MouvementDUneColonne.Aucun, MouvementDUneColonne NatureDroite = MouvementDUneColonne.Aucun, bool RepliGauche = false, bool RepliDroite = false)
    {
        public static ColumnTransition Repos { get; } = new(1, 1, 1, 1, false);

        /// <summary>
        /// True only once all four progress values reach 1, which Repos already satisfies.
        /// </summary>
        public bool AuRepos => Gauche >= 1 && Droite >= 1 && SortieGauche >= 1 && SortieDroite >= 1;
        

        /// <summary>
        /// Any side other than Droite yields the left-hand values.
        /// </summary>
        public ColumnSide SideOf(CoteDUneCarte cote) => 
            cote == CoteDUneCarte.Droite
            ? new(NumeroDroite, NatureDroite, Droite, SortieDroite, Fondu)
            : new(NumeroGauche, NatureGauche, Gauche, SortieGauche, Fondu);
        
    }
}
