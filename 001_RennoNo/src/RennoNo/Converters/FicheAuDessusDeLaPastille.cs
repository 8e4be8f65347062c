using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace RennoNo.Converters;

/// <summary>
/// Place la fiche d'une épingle par rapport à sa pastille dans le repère de l'image affichée.
///
/// La fiche ne se dessine pas vers le haut : on pousse l'ancrage de sa propre hauteur, ce que la marge
/// seule ne sait pas faire.
/// </summary>
public sealed class FicheAuDessusDeLaPastille : IMultiValueConverter
{
    public static readonly FicheAuDessusDeLaPastille Instance = new();
    public static readonly FicheAuDessusDeLaPastille EtireeADroite = new() { Etiree = true };

    public bool Etiree { get; init; }

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is not string texte || !EssayerLaMarge(texte, out var marge))
        {
            throw new ArgumentException(
                $"{Libelles.Cadre.AttributFiche}{parameter}{Libelles.Cadre.FormeAttendue}",
                nameof(parameter));
        }

        if (values is { Count: >= 3 })
        {
            if (values[0] is Rect fiche && values[1] is Rect pastille && values[2] is double largeurImage)
            {
                var gauche = Etiree ? FichesAuDessusDeLaPastille.MargeGauche(fiche.Size, marge, largeurImage) : marge.Left;
                return new Thickness(gauche, marge.Top, marge.Right, FichesAuDessusDeLaPastille.MargeBasse(fiche.Size, pastille, marge, largeurImage));
            }
        }

        // Avalonia redemande la valeur quand une taille change : l'attente des valeurs ne fige donc pas le
        // recol, elle diffère seulement le premier tracé.
        return marge;
    }

    private static bool EssayerLaMarge(string texte, out Thickness marge)
    {
        marge = default;
        var morceaux = texte.Split(',');
        if (morceaux.Length != 4)
        {
            return false;
        }

        var valeurs = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(morceaux[i], NumberStyles.Float, CultureInfo.InvariantCulture, out valeurs[i]) ||
                !double.IsFinite(valeurs[i]))
            {
                return false;
            }
        }

        marge = new Thickness(valeurs[0], valeurs[1], valeurs[2], valeurs[3]);
        return true;
    }
}
