// The headless application every view test runs in: Fluent, dark, the ViewLocator, and the launcher's
// own resources and styles loaded through AppStyleFactory in App's order.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using CompiledAvaloniaXaml;

[assembly: AvaloniaTestApplication(typeof(RennoNo.Tests.TestApp))]

namespace RennoNo.Tests;

/// <summary>
/// The assembly attribute above names this class, so headless Avalonia tests build this
/// application.
/// </summary>
public class TestApp : Application
{
    /// <summary>
    /// Skia renders under the headless platform, and UseHeadlessDrawing false keeps real Skia
    /// drawing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<TestApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        // One XAML root service provider is created and passed to every loader and to FluentTheme.
        var services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        RequestedThemeVariant = ThemeVariant.Dark;
        DataTemplates.Add(new ViewLocator());
        var resources = new ResourceDictionary();
        // Each cast assumes the loader returns a resource provider, and each style loader below an
        // IStyle; any other return type throws InvalidCastException.
        resources.MergedDictionaries.Add((IResourceProvider)AppStyleFactory.LoadCouleurs(services));
        resources.MergedDictionaries.Add((IResourceProvider)AppStyleFactory.LoadGlyphes(services));
        resources.MergedDictionaries.Add((IResourceProvider)AppStyleFactory.LoadMesures(services));
        Resources = resources;
        // FluentTheme is added first, so the launcher's styles added after it take precedence.
        Styles.Add(new FluentTheme(services));
        Styles.Add((IStyle)AppStyleFactory.LoadAppStyles(services));
        Styles.Add((IStyle)AppStyleFactory.LoadFormStyles(services));
        Styles.Add((IStyle)AppStyleFactory.LoadFenetreStyles(services));
        Styles.Add((IStyle)AppStyleFactory.LoadBarreStyles(services));
    }
}
