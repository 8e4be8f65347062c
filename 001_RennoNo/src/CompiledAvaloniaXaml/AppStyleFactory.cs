/*
 * Loads the launcher's style sheets and resource dictionaries (001_RennoNo/Styles) for App and the
 * views that add them in code. Each call builds a new object from the compiled XAML, with the
 * service provider the caller passes as the parent context.
 */
using System;
using Avalonia.Markup.Xaml;

namespace CompiledAvaloniaXaml;

public static class AppStyleFactory
{
    private const string Dossier = "avares://RennoNo/Styles/";

    // Brushes.
    public static object LoadCouleurs(IServiceProvider services) => Charger(services, "Couleurs");

    // Glyph geometries.
    public static object LoadGlyphes(IServiceProvider services) => Charger(services, "Glyphes");

    // Spacing, margins, widths and font families.
    public static object LoadMesures(IServiceProvider services) => Charger(services, "Mesures");

    public static object LoadAppStyles(IServiceProvider services) => Charger(services, "AppStyles");

    public static object LoadFormStyles(IServiceProvider services) => Charger(services, "FormStyles");

    public static object LoadFenetreStyles(IServiceProvider services) => Charger(services, "FenetreStyles");

    public static object LoadBarreStyles(IServiceProvider services) => Charger(services, "BarreStyles");

    // The form styles, for views that carry them themselves.
    public static object BuildSharedStyles(IServiceProvider services) => Charger(services, "FormStyles");

    private static object Charger(IServiceProvider services, string nom)
        => AvaloniaXamlLoader.Load(services, new Uri(Dossier + nom + ".axaml"));
}
