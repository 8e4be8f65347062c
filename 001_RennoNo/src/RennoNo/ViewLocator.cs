/*
 * Maps a view model to its view by name. In the view model's full type name, ViewModel becomes
 * View, NomDeLaVueDuRendara turns that into the name given to Type.GetType, and the type found is
 * created through its parameterless constructor. Match limits this template to ViewModelBase
 * instances. When no type is found, Build returns a TextBlock naming the missing view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using RennoNo.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace RennoNo;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{

    public Control? Build(object? param)
    {
        if (param is null)
        {
            return null;
        }

        var type = TypeDeLaVue(param.GetType());

        if (type is not null)
        {
            // The view needs a parameterless constructor and must derive from Control, otherwise
            // CreateInstance or the cast throws.
            return (Control)Activator.CreateInstance(type)!;
        }
        else
        {
            // The text shows the replaced name, not the qualified name that was actually looked
            // up.
            return new TextBlock { Text = "Not Found: " + param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal) };
        }
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }

    /// <summary>
    ///   Le <i>type de la vue</i>, d'après celui de son <i>modèle de vue</i> : les deux tiennent dans le
    ///   même assembly, à un mot près (<c>ViewModel</c> versus <c>View</c>). Null quand rien ne
    ///   correspond.
    /// </summary>
    public static Type? TypeDeLaVue(Type modele)
    {
        ArgumentNullException.ThrowIfNull(modele);

        // Every ViewModel is replaced, namespace included: App.ViewModels.MainViewModel becomes
        // App.Views.MainView.
        return Type.GetType(NomDeLaVueDuRendara(modele.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal)));
    }

    /// <summary>
    ///   Le nom QUALIFIÉ de la vue. Un terme nu passe par l'espace par défaut.
    /// </summary>
    public static string NomDeLaVueDuRendara(string nomDeLaVue)
    {
        ArgumentNullException.ThrowIfNull(nomDeLaVue);

        // In App.Views.MainView the last dot is at index 9, so the text is inserted between
        // App.Views and .MainView. A name with no dot gets it as a prefix instead.
        var dernierPoint = nomDeLaVue.LastIndexOf('.');

        return dernierPoint < 0
            ? global::Resources.StringTable.CachedString87() + nomDeLaVue
            : string.Concat(nomDeLaVue.AsSpan(0, dernierPoint), global::Resources.StringTable.CachedString86(), nomDeLaVue.AsSpan(dernierPoint));
    }
}
