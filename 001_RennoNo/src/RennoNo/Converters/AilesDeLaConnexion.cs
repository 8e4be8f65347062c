/*
 * Converters of the login view's two cards (its "wings"): which step shows, where the cards stand on
 * the horizon, and whether the recovery-code notice stands in the left card (wide window) or in the
 * status line (narrow window), never in both.
 */
using System.Globalization;
using App.Effects;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace RennoNo.Converters;

/// <summary>L'étape de la connexion, lue dans (RequiresTotpCode, UtiliseUnCodeDeSecours, ConnecteParUnCodeDeSecours).</summary>
internal static class EtapeDeLaConnexion
{
    public static EtapeDesAiles De(IList<object?> valeurs, int premier) =>
        valeurs.ElementAtOrDefault(premier + 2) is true ? EtapeDesAiles.Continuer
        : valeurs.ElementAtOrDefault(premier) is not true ? EtapeDesAiles.Identifiants
        : valeurs.ElementAtOrDefault(premier + 1) is true ? EtapeDesAiles.CodeDeSecours
        : EtapeDesAiles.CodeDeLApplication;

    public static bool Large(object? bornes) => bornes is Rect r && AuMoins1280.Tient(r.Width);
}

/// <summary>(ConnecteParUnCodeDeSecours, bornes de la fenêtre) : la carte de gauche se montre, sauf pour
/// l'avis du code de secours dans une fenêtre étroite, où la ligne d'état le porte.</summary>
public sealed class CarteDeGaucheDeLaConnexion : IMultiValueConverter
{
    public static readonly CarteDeGaucheDeLaConnexion Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.ElementAtOrDefault(0) is not true || EtapeDeLaConnexion.Large(values.ElementAtOrDefault(1));
}

/// <summary>(Message, ConnecteParUnCodeDeSecours, bornes de la fenêtre) : la ligne d'état se montre quand il
/// y a un message que la carte de gauche ne porte pas déjà.</summary>
public sealed class LigneDEtatDeLaConnexion : IMultiValueConverter
{
    public static readonly LigneDEtatDeLaConnexion Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.ElementAtOrDefault(0) is string { Length: > 0 }
           && !(values.ElementAtOrDefault(1) is true && EtapeDeLaConnexion.Large(values.ElementAtOrDefault(2)));
}

/// <summary>(bornes de la fenêtre, étape…) : la marge haute qui pose les cartes sur l'horizon, celle des
/// identifiants ou, plus bas, celle du code (<see cref="LayoutMetrics"/>).</summary>
public sealed class AileSurLHorizon : IMultiValueConverter
{
    public static readonly AileSurLHorizon Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.ElementAtOrDefault(0) is not Rect bornes)
        {
            return new Thickness(0);
        }

        var mesures = LayoutMetrics.ForViewport(bornes.Width, bornes.Height);
        return new Thickness(0, EtapeDeLaConnexion.De(values, 1) == EtapeDesAiles.Identifiants
            ? mesures.HautDesIdentifiants
            : mesures.HautDuCode, 0, 0);
    }
}

/// <summary>(étape…) : aux identifiants les deux cartes partent du haut ; aux codes elles se rangent au même pied.</summary>
public sealed class AilesAuMemePied : IMultiValueConverter
{
    public static readonly AilesAuMemePied Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => EtapeDeLaConnexion.De(values, 0) == EtapeDesAiles.Identifiants ? VerticalAlignment.Top : VerticalAlignment.Bottom;
}
