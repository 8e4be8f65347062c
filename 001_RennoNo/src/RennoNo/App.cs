/*
 * Sets up the application when Avalonia calls Initialize, in three fixed steps: the window
 * background, then the theme, resources and styles, then one more resource dictionary and style
 * sheet loaded by address. All text styles are built in code from a selector plus setters, and
 * most setters point at resource keys that are looked up at run time, so a theme change also
 * reaches text already on screen. MainWindowHandlers keeps the main window, its view model and its
 * helper services together, so that resize, close and crash handlers can share them and a flag
 * that records user resizing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using RennoNo.Controls;
using RennoNo.ViewModels;
using RennoNo.Views;
using StringTable = global::Resources.StringTable;

namespace RennoNo;

public class App : Application
{
    /// <summary>
    /// The order matters: BuildAppLayout replaces the whole Resources dictionary, so the dictionary
    /// that PoserLesFeuillesDuRendara merges must be added afterwards, or it would be lost. Styles
    /// added later also win over earlier ones for the same property.
    /// </summary>
    public override void Initialize()
    {
        ImageDuFond.PreparerLeFondDeLaFenetre();
        BuildAppLayout();
        PoserLesFeuillesDuRendara();
    }

    /// <summary>
    /// Creates the main window with its view model, and hooks the handlers that share them: resize,
    /// scaling, close, folder picking, interface sounds and UI-thread crashes.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            var handlers = new MainWindowHandlers
            {
                windowStateStore = global::Localization.WindowStateStore.CreateDefault(),
                shutdownCoordinator = Program.Instance,
            };
            handlers.viewModel = new MainWindowViewModel(global::Launcher.Core.LauncherContext.Create())
            {
                Quitter = handlers.QueueWindowClose,
            };
            handlers.viewModel.SelecteurDeDossier = new global::Launcher.Core.FolderPicker(handlers.GetStorageProvider).PickFolderAsync;
            handlers.mainWindow = new MainWindow { DataContext = handlers.viewModel };
            if (handlers.windowStateStore.LoadSavedSize() is { } tailleGardee)
            {
                handlers.mainWindow.PoserLaTailleGardee(tailleGardee);
            }
            global::Auth.ControlFlags.Initialize(handlers.GetNavigationItems);
            handlers.mainWindow.Resized += handlers.OnWindowResized;
            handlers.mainWindow.ScalingChanged += handlers.QueueResizeHandling;
            handlers.mainWindow.Closed += handlers.OnWindowClosed;
            Dispatcher.UIThread.UnhandledException += handlers.OnUnhandledException;
            bureau.MainWindow = handlers.mainWindow;
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void PoserLesFeuillesDuRendara()
    {
        // baseUri is only the base passed to the include objects; each Source is built with new
        // Uri(string), which throws UriFormatException when the text is not an absolute URI, and
        // that would stop Initialize.
        Uri baseUri = new Uri(StringTable.CachedString10());
        Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri(StringTable.CachedString11()) });
        Styles.Add(new StyleInclude(baseUri) { Source = new Uri(StringTable.CachedString12()) });
    }

    /// <summary>
    /// Handled is set only when TryHandle returns true. In every other case the exception keeps
    /// going through the dispatcher's default handling. The view model's SignalerErreurInattendue
    /// is passed in as the callback, so the model must not be null.
    /// </summary>
    private static void AuPlantageDuFilDInterface(MainWindowViewModel modele, DispatcherUnhandledExceptionEventArgs e)
    {
        if (global::Launcher.ReportUploader.TryHandle(e.Exception, new Action<Exception>(modele.SignalerErreurInattendue)))
        {
            e.Handled = true;
        }
    }

    private void BuildAppLayout()
    {
        // One service provider is created here and given to every compiled loader and to
        // FluentTheme below, so they all share the same root context.
        IServiceProvider services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);

        RequestedThemeVariant = ThemeVariant.Dark;
        // ViewLocator goes into the application-wide DataTemplates, so any content with no closer
        // template is matched through it.
        DataTemplates.Add(new ViewLocator());

        // A new dictionary is assigned, not merged, so anything placed in Resources before this
        // line is dropped.
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add((IResourceProvider)CompiledAvaloniaXaml.AppStyleFactory.LoadCouleurs(services));
        resources.MergedDictionaries.Add((IResourceProvider)CompiledAvaloniaXaml.AppStyleFactory.LoadGlyphes(services));
        resources.MergedDictionaries.Add((IResourceProvider)CompiledAvaloniaXaml.AppStyleFactory.LoadMesures(services));
        Resources = resources;

        // FluentTheme comes first so the compiled style sheets and the text styles after it can
        // override its values. The text styles sit between LoadFenetreStyles and LoadBarreStyles, so
        // LoadBarreStyles wins over both.
        Styles.Add(new FluentTheme(services));
        Styles.Add((IStyle)CompiledAvaloniaXaml.AppStyleFactory.LoadAppStyles(services));
        Styles.Add((IStyle)CompiledAvaloniaXaml.AppStyleFactory.LoadFormStyles(services));
        Styles.Add((IStyle)CompiledAvaloniaXaml.AppStyleFactory.LoadFenetreStyles(services));
        AddTypographyStyles();
        Styles.Add((IStyle)CompiledAvaloniaXaml.AppStyleFactory.LoadBarreStyles(services));
    }

    private void AddTypographyStyles()
    {
        // The base TextBlock style is added first, so every class style below overrides its font,
        // colour and size. OfType matches the exact type only, so controls derived from TextBlock
        // do not receive this style.
        Styles.Add(CreateStyle(Selectors.OfType(null, typeof(TextBlock)),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString19()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString22()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString24()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString25()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString26())));

        // Literal values such as 9.5 are fixed: unlike the Dynamic setters, they do not follow any
        // resource when the theme changes.
        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString27()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            new Setter(TextBlock.FontSizeProperty, 9.5),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString28()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString26())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString29()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString30()),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString31()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString33()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            new Setter(TextBlock.FontSizeProperty, 8.5),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString34()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString35()),
            new Setter(TextBlock.FontSizeProperty, 9.5),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString36())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString37()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString38()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString39()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString36())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString40()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString24()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString26())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString41()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString42()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString43()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString42()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.LetterSpacingProperty, 0.6),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        // Matches a TextBlock with the same class as the style above, but only when it lies inside
        // a HudFrame that has one class and not the other. Because it is added later, its font
        // size replaces the one above in that case. The other properties from the earlier style
        // still apply.
        Styles.Add(CreateStyle(
            Selectors.Class(
                Selectors.OfType(
                    Selectors.Descendant(
                        Selectors.Not(
                            Selectors.Class(Selectors.OfType(null, typeof(HudFrame)), StringTable.CachedString44()),
                            Selectors.Class(null, StringTable.CachedString45()))),
                    typeof(TextBlock)),
                StringTable.CachedString43()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString30())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString46()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString47()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString48()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            new Setter(TextBlock.FontSizeProperty, 8.5),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString49()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString50()),
            new Setter(TextBlock.FontSizeProperty, 9.5),
            new Setter(TextBlock.LineHeightProperty, 14.25),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        // The d suffix boxes the value as a double, the type these properties use. An int literal
        // would be boxed as an int.
        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString51()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.LineHeightProperty, 17d),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString52()),
            new Setter(TextBlock.FontSizeProperty, 9.5),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        // SelectableTextBlock gets its own selector because OfType does not match derived types.
        // The TextBlock properties still work on it because it inherits them, and the selection
        // brushes come from resources as well.
        Styles.Add(CreateStyle(Selectors.Class(Selectors.OfType(null, typeof(SelectableTextBlock)), StringTable.CachedString53()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString19()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32()),
            Dynamic(SelectableTextBlock.SelectionBrushProperty, StringTable.CachedString32()),
            Dynamic(SelectableTextBlock.SelectionForegroundBrushProperty, StringTable.CachedString54())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString55()),
            new Setter(TextBlock.FontSizeProperty, 8.5),
            new Setter(TextBlock.LineHeightProperty, 12.3),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString56()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString57()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            new Setter(TextBlock.FontSizeProperty, 8.5),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString49()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32()),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString58()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString30()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString59()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString24()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            Dynamic(TextBlock.LetterSpacingProperty, StringTable.CachedString60()),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString32())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString61()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.LineHeightProperty, 20d),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString36())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString62()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString42()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        Styles.Add(CreateStyle(TextBlockClass(StringTable.CachedString63()),
            Dynamic(TextBlock.FontFamilyProperty, StringTable.CachedString23()),
            Dynamic(TextBlock.FontSizeProperty, StringTable.CachedString21()),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            Dynamic(TextBlock.ForegroundProperty, StringTable.CachedString20())));

        // Sets a one-pixel-high Rectangle with a resource fill, centred vertically, when it
        // carries the given class.
        Styles.Add(CreateStyle(Selectors.Class(Selectors.OfType(null, typeof(Rectangle)), StringTable.CachedString64()),
            new Setter(Layoutable.HeightProperty, 1d),
            Dynamic(Shape.FillProperty, StringTable.CachedString65()),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
    }

    /// <summary>
    /// Matches an exact TextBlock that carries className. Nothing is checked, so an empty or
    /// mistyped class name just matches nothing.
    /// </summary>
    private static Selector TextBlockClass(string className)
    {
        return Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), className);
    }

    /// <summary>
    /// The setter holds a DynamicResourceExtension rather than a value, so the key is resolved on
    /// each element at run time. If the resource changes later, the property follows it.
    /// </summary>
    private static Setter Dynamic(AvaloniaProperty property, object resourceKey)
    {
        return new Setter(property, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// Setters are added in the order given. The returned Style is not yet attached to anything; it
    /// only takes effect once it is added to a Styles collection.
    /// </summary>
    private static Style CreateStyle(Selector selector, params SetterBase[] setters)
    {
        var style = new Style { Selector = selector };
        foreach (SetterBase setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// Shared state for the main window's event handlers. Nothing in this class assigns its fields,
    /// so they must be set before any handler runs, or the handlers will dereference null.
    /// </summary>
    private sealed class MainWindowHandlers
    {
        /// <summary>
        /// Once true it stays true: the |= below never clears it. For example, a user drag followed
        /// by a programmatic resize leaves it true.
        /// </summary>
        public bool userResized;
        public global::Localization.WindowStateStore windowStateStore;
        public MainWindow mainWindow;
        public MainWindowViewModel viewModel;
        public global::Launcher.AppShutdownService shutdownCoordinator;
        public Action layoutRefreshAction;
        public Action deferredCloseAction;

        /// <summary>
        /// Only resizes with the User reason set the flag. Resizes for any other reason leave it
        /// unchanged.
        /// </summary>
        internal void OnWindowResized(object sender, WindowResizedEventArgs e)
        {
            userResized |= e.Reason == WindowResizeReason.User;
        }

        /// <summary>
        /// The flag is read at close time, so it covers every resize over the window's lifetime.
        /// </summary>
        internal void OnWindowClosed(object sender, EventArgs e)
        {
            windowStateStore.Restore(mainWindow, userResized);
        }

        /// <summary>
        /// The delegate is made on the first call and reused after that, so repeated resizes do not
        /// allocate. Each call still posts another run. Background priority runs it only after
        /// pending higher-priority work on the UI thread, not inside the resize event.
        /// </summary>
        internal void QueueResizeHandling(object sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(layoutRefreshAction ??= new Action(ApplyWindowLayout), DispatcherPriority.Background);
        }

        internal void ApplyWindowLayout()
        {
            global::Localization.WindowLayoutHelper.Apply(mainWindow);
        }

        /// <summary>
        /// The value is read on every call, so callers see the view model's current value and not a
        /// copy taken earlier.
        /// </summary>
        internal global::Auth.ILauncherCheck GetNavigationItems()
        {
            return viewModel.Sons;
        }

        /// <summary>
        /// Reads the window's current storage provider on each call, and needs mainWindow to be
        /// set.
        /// </summary>
        internal IStorageProvider GetStorageProvider()
        {
            return mainWindow.StorageProvider;
        }

        /// <summary>
        /// The close is posted, not run directly, so CloseWindowDeferred runs later from the
        /// dispatcher queue and the caller returns first. The delegate is cached the same way as
        /// layoutRefreshAction.
        /// </summary>
        internal void QueueWindowClose()
        {
            Dispatcher.UIThread.Post(deferredCloseAction ??= new Action(CloseWindowDeferred), default(DispatcherPriority));
        }

        /// <summary>
        /// Runs the window call, then the layout helper release, then the shutdown coordinator
        /// last, so both window steps finish before Shutdown is called.
        /// </summary>
        internal void CloseWindowDeferred()
        {
            mainWindow.AnnulerLaFermeture();
            global::Localization.WindowLayoutHelper.Release(mainWindow);
            shutdownCoordinator.Shutdown();
        }

        /// <summary>
        /// Forwards to the static handler with the stored view model, which therefore must be set
        /// before any UI-thread exception occurs.
        /// </summary>
        internal void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AuPlantageDuFilDInterface(viewModel, e);
        }
    }
}
