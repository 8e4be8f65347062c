using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Le convertisseur binaire qui dit « cette ligne-ci est-elle celle de la session
/// que je montre en ce moment ? ». Il reçoit la <em>date</em> de la session, son
/// <em>emplacement</em> et la <em>carte active</em>, et répond vrai pour la session
/// affichée.
/// </summary>
public sealed class LigneDeLaSessionMontree : IMultiValueConverter
{
    /// <summary>L'instance partagée (un convertisseur n'a pas d'état).</summary>
    public static readonly LigneDeLaSessionMontree Instance = new();

    public object Convert(
        IList<object?> values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (parameter is LigneDeLaSession ligne && values is { Count: >= 3 })
        {
            object? date = values[0];
            string? emplacement = values[1] as string;
            bool carteActive = values[2] is true;

            return BarreDuBas.LigneDe(date!, emplacement, carteActive) == ligne;
        }
        return false;
    }
}
