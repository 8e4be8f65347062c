using Avalonia.Data.Core;
using RennoNo.ViewModels;

namespace CompiledAvaloniaXaml;

/// <summary>Les propriétés d'un sujet de la fiche que les liaisons compilées de la vue lisent.</summary>
internal static class XamlIlHelpers
{
    public static IPropertyInfo SupportTopicChoisiInfo() => new ClrPropertyInfo(
        nameof(SujetDeLaFiche.Choisi),
        cible => ((SujetDeLaFiche)cible).Choisi,
        (cible, valeur) => ((SujetDeLaFiche)cible).Choisi = valeur is true,
        typeof(bool));

    public static IPropertyInfo SupportTopicLibelleInfo() => new ClrPropertyInfo(
        nameof(SujetDeLaFiche.Libelle),
        cible => ((SujetDeLaFiche)cible).Libelle,
        null,
        typeof(string));
}
