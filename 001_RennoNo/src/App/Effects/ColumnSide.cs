/*
 * Describes one side of a column transition and derives how open its outgoing column is from exit
 * progress.
 */
using RennoNo.Effets;
using System;

namespace App.Effects
{
    public readonly record struct ColumnSide(int Numero, MouvementDUneColonne Nature, double Entree, double Sortie, bool Fondu)
    {
        public bool SeReplie => Nature is MouvementDUneColonne.Repli or MouvementDUneColonne.RepliRetour;

        /// <summary>
        /// Folding sides use eased exit progress; others invert it, e.g. Sortie 0.25 gives 0.75,
        /// after clamping to 0..1.
        /// </summary>
        public double OuvertureSortante =>
            SeReplie
            ? ColumnAnimator.ApplyEasing(Sortie, Fondu)
            : 1 - Math.Clamp(Sortie, 0, 1);
    }
}
