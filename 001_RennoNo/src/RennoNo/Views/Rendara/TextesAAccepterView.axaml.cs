/*
 * Builds, in code, a view that shows texts the user must accept: a header with title and version
 * line, one tab per text, the scrolling paragraphs of the shown text, a status line and quit and
 * accept buttons. The constructor calls InitializeComponent, which adds local styles, builds the
 * control tree and registers the scroll viewer in a new name scope so that the lookup right after
 * finds it. Controls are tied to the DataContext only through property-path bindings. The view's
 * own logic is moving the PropertyChanged subscription to each new model and resetting the scroll
 * to the top on one property change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Launcher;
using Localization;
using RennoNo.Controls;
using RennoNo.Converters;
using RennoNo.ViewModels;
using Resources;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Code-behind de la vue des textes a accepter du Rendara :
/// onglets des textes, paragraphes defilants, ligne de statut
/// et boutons quitter / accepter.
/// </summary>
public class TextesAAccepterView : UserControl
{
    /// <summary>
    /// Model whose PropertyChanged is currently handled; kept so the handler can be detached when
    /// the DataContext changes.
    /// </summary>
    private TextesAAccepterViewModel? _modele;

    /// <summary>
    /// Scroll viewer for the paragraphs. With loadXaml false, its value comes only from the
    /// name-scope lookup and is null if no scope registers it.
    /// </summary>
    internal ScrollViewer Defilement = null!;

    public TextesAAccepterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With loadXaml true the layout and its name scope exist before the Find, so the lookup
    /// returns the instance created in ConstruireMiseEnPage.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            ConstruireMiseEnPage();

        Defilement = this.FindNameScope()?.Find<ScrollViewer>(nameof(Defilement))!;
    }

    /// <summary>
    /// The handler is removed from the old model first; otherwise a replaced model would still
    /// reset this view's scroll. A DataContext that is not a TextesAAccepterViewModel leaves
    /// _modele null and subscribes nothing.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        if (_modele != null)
            _modele.PropertyChanged -= AuChangementDuModele;

        _modele = DataContext as TextesAAccepterViewModel;

        if (_modele != null)
            _modele.PropertyChanged += AuChangementDuModele;

        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// Matched by property-name string only, so the name from StringTable.StringAt675() must equal
    /// the one the model raises; any other property is ignored.
    /// </summary>
    private void AuChangementDuModele(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Nouveau texte affiche : on repart du haut.
        if (e.PropertyName == StringTable.StringAt675())
            Defilement.Offset = new Avalonia.Vector(0, 0);
    }

    /// <summary>
    /// Styles go into this control's Styles, so they only reach elements inside the view. The bound
    /// paths used below must match the view model's property names, since bindings fail quietly on
    /// a wrong path.
    /// </summary>
    private void ConstruireMiseEnPage()
    {
        var paragraphe = StringTable.StringAt677();

        Styles.Add(CreerStyle(x => x.OfType<SelectableTextBlock>().Class(paragraphe),
            new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension(StringTable.CachedString212())),
            new Setter(TextBlock.FontSizeProperty, 14d),
            new Setter(TextBlock.LineHeightProperty, 21d),
            new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.CachedString20())),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(SelectableTextBlock.SelectionBrushProperty, new DynamicResourceExtension(StringTable.CachedString213())),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))));

        // Added after the base paragraph style, this and the next two styles override its size,
        // weight or margin when the extra class is set, e.g. a title paragraph gets 16 and a
        // bottom margin of 14 instead of 14 and 10.
        Styles.Add(CreerStyle(x => x.OfType<SelectableTextBlock>().Class(paragraphe).Class(StringTable.CachedString41()),
            new Setter(TextBlock.FontSizeProperty, 16d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 14))));

        Styles.Add(CreerStyle(x => x.OfType<SelectableTextBlock>().Class(paragraphe).Class(StringTable.CachedString214()),
            new Setter(TextBlock.FontSizeProperty, 15d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 8))));

        Styles.Add(CreerStyle(x => x.OfType<SelectableTextBlock>().Class(paragraphe).Class(StringTable.CachedString215()),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))));

        // The bullet geometry is read from application resources once, at build time, not as a
        // dynamic resource; with no current Application the setter value is null.
        Styles.Add(CreerStyle(x => x.OfType<Avalonia.Controls.Shapes.Path>().Class(StringTable.StringAt678()),
            new Setter(Avalonia.Controls.Shapes.Path.DataProperty, Application.Current?.FindResource(StringTable.CachedString217())),
            new Setter(Layoutable.WidthProperty, 7d),
            new Setter(Layoutable.HeightProperty, 7d),
            new Setter(Avalonia.Controls.Shapes.Shape.StretchProperty, Stretch.Uniform),
            new Setter(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension(StringTable.CachedString32())),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            new Setter(Layoutable.MarginProperty, new Thickness(4, 7, 14, 0))));

        Styles.Add(CreerStyle(x => x.OfType<Border>().Class(StringTable.StringAt679()),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(StringTable.CachedString65())),
            new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))));

        // Rows: header, introduction, language notice, tabs, paragraphs, status, actions; only the
        // paragraph row is star-sized, so it takes the height the Auto rows leave.
        var grille = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto") };

        // En-tete : titre et ligne de version
        var enTete = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(enTete, 0);

        var titre = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titre, 0);
        titre.Classes.Add(StringTable.CachedString225());
        // The title text goes through the Capitales converter before display.
        titre.Bind(TextBlock.TextProperty, new Binding("Titre") { Converter = Capitales.Instance });
        enTete.Children.Add(titre);

        var version = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(24, 0, 0, 0)
        };
        Grid.SetColumn(version, 1);
        version.Classes.Add(StringTable.CachedString221());
        // The tooltip shares the text's path so a line cut by the ellipsis can still be read in
        // full.
        version.Bind(ToolTip.TipProperty, new Binding("Affiche.LigneDeVersion"));
        version.Bind(TextBlock.TextProperty, new Binding("Affiche.LigneDeVersion"));
        enTete.Children.Add(version);

        grille.Children.Add(enTete);

        var introduction = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
        Grid.SetRow(introduction, 1);
        introduction.Classes.Add(StringTable.CachedString226());
        introduction.Bind(TextBlock.TextProperty, new Binding("Introduction"));
        grille.Children.Add(introduction);

        var avisDeLangue = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(avisDeLangue, 2);
        avisDeLangue.Classes.Add(StringTable.CachedString221());
        // Hidden when the notice is null or empty, so its Auto row collapses to nothing.
        avisDeLangue.Bind(IsVisibleProperty, new Binding("Affiche.AvisDeLangue") { Converter = StringConverters.IsNotNullOrEmpty });
        avisDeLangue.Bind(TextBlock.TextProperty, new Binding("Affiche.AvisDeLangue"));
        grille.Children.Add(avisDeLangue);

        // Onglets des textes
        var bandeau = new Border { Margin = new Thickness(0, 18, 0, 0) };
        Grid.SetRow(bandeau, 3);
        bandeau.Classes.Add(StringTable.StringAt679());
        // Each TexteAffiche item becomes a tab from CreerOnglet; the template ignores its
        // arguments because the item reaches the tab as its DataContext.
        var onglets = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<TexteAffiche>((_, _) => CreerOnglet())
        };
        onglets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Textes"));
        bandeau.Child = onglets;
        grille.Children.Add(bandeau);

        // Paragraphes du texte affiche
        Defilement = new ScrollViewer
        {
            Name = nameof(Defilement),
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(Defilement, 4);
        // The right margin keeps the text clear of the vertical scrollbar.
        var blocs = new ItemsControl
        {
            Margin = new Thickness(0, 0, 16, 0),
            ItemTemplate = new FuncDataTemplate<MarkdownBlock>((_, _) => CreerBloc())
        };
        blocs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Affiche.Blocs"));
        Defilement.Content = blocs;
        grille.Children.Add(Defilement);

        var statut = new StatusLine { Margin = new Thickness(0, 14, 0, 0) };
        Grid.SetRow(statut, 5);
        statut.Classes.Add(StringTable.StringAt579());
        statut.Bind(StatusLine.TonProperty, new Binding("Ton"));
        statut.Bind(StatusLine.MessageProperty, new Binding("Message"));
        // Hidden while Message is null or empty, so no empty status line takes space.
        statut.Bind(IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });
        grille.Children.Add(statut);

        // Boutons quitter / accepter
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 18, 0, 0)
        };
        Grid.SetRow(actions, 6);

        // Quit sits in the first column and accept in the third; the star column between pushes
        // them to opposite edges.
        var quitter = new Button { MinWidth = 200 };
        Grid.SetColumn(quitter, 0);
        quitter.Classes.Add(StringTable.CachedString233());
        quitter.Bind(Button.CommandProperty, new Binding("QuitterCommand"));
        quitter.Content = CreerLibelle(StringTable.StringAt680(), true);
        actions.Children.Add(quitter);

        var accepter = new Button { MinWidth = 200 };
        Grid.SetColumn(accepter, 2);
        accepter.Classes.Add(StringTable.CachedString233());
        accepter.Classes.Add(StringTable.CachedString235());
        accepter.Bind(Button.CommandProperty, new Binding("AccepterCommand"));
        accepter.Content = CreerLibelle(StringTable.CachedString236(), false);
        actions.Children.Add(accepter);

        grille.Children.Add(actions);

        // MaxWidth caps the content width on wide windows.
        var cadre = new ContentControl
        {
            MaxWidth = 1040,
            Margin = new Thickness(28, 16, 28, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = grille
        };
        cadre.Classes.Add(StringTable.CachedString224());
        cadre.Classes.Add(StringTable.StringAt562());

        // A transparent brush, unlike no background, makes the whole area take pointer input.
        var racine = new Grid { Background = new ImmutableSolidColorBrush(Colors.Transparent) };
        racine.Children.Add(cadre);
        Content = racine;

        // Without markup, the name scope is built by hand; Complete finishes it before
        // InitializeComponent calls Find on it.
        var portee = new NameScope();
        portee.Register(nameof(Defilement), Defilement);
        NameScope.SetNameScope(this, portee);
        portee.Complete();
    }

    /// <summary>
    /// Setters are added to the style in the order given.
    /// </summary>
    private static Style CreerStyle(Func<Selector?, Selector> selecteur, params Setter[] setters)
    {
        var style = new Style(selecteur);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Asks LocalizeExtension for the value of a key with no service provider. A binding result is
    /// bound so the text follows it; a string is used as is; any other object gives its ToString,
    /// and null leaves the text null. capitales sets the extension's Capitales flag only when true.
    /// </summary>
    private static TextBlock CreerLibelle(string cle, bool capitales)
    {
        var libelle = new TextBlock();
        var extension = new LocalizeExtension(cle);
        if (capitales)
            extension.Capitales = true;

        var valeur = extension.ProvideValue(null!);
        if (valeur is IBinding liaison)
            libelle.Bind(TextBlock.TextProperty, liaison);
        else
            libelle.Text = valeur as string ?? valeur?.ToString();
        return libelle;
    }

    /// <summary>
    /// The -1 bottom margin lays the tab over the band's 1-pixel bottom border. The tab's
    /// DataContext is its item, so the command is looked up on the nearest ancestor UserControl's
    /// DataContext, and the empty binding passes the item itself as the parameter.
    /// </summary>
    private static Control CreerOnglet()
    {
        var onglet = new Button { Margin = new Thickness(0, 0, 0, -1) };
        onglet.Classes.Add(StringTable.TabButtonClass());
        // The active-tab class is on only while the item's EstAffiche is true.
        onglet.BindClass(StringTable.TabActiveClass(), new Binding("EstAffiche"), null!);
        onglet.Bind(Button.CommandProperty, new Binding("DataContext.AfficherCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        onglet.Bind(Button.CommandParameterProperty, new Binding());

        var libelle = new TextBlock();
        libelle.Bind(TextBlock.TextProperty, new Binding("Onglet"));
        onglet.Content = libelle;
        return onglet;
    }

    /// <summary>
    /// Each MarkdownBlock gets a bullet column and a text column; the bullet shows only when
    /// EstPuce is true, and the bound flags switch on the paragraph variant styles defined in
    /// ConstruireMiseEnPage.
    /// </summary>
    private static Control CreerBloc()
    {
        var bloc = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var puce = new Avalonia.Controls.Shapes.Path();
        Grid.SetColumn(puce, 0);
        puce.Classes.Add(StringTable.StringAt678());
        puce.Bind(IsVisibleProperty, new Binding("EstPuce"));
        bloc.Children.Add(puce);

        var texte = new SelectableTextBlock();
        Grid.SetColumn(texte, 1);
        texte.Classes.Add(StringTable.StringAt677());
        texte.BindClass(StringTable.CachedString41(), new Binding("EstTitre"), null!);
        texte.BindClass(StringTable.CachedString214(), new Binding("EstIntertitre"), null!);
        texte.BindClass(StringTable.CachedString215(), new Binding("EstPuce"), null!);
        texte.Bind(TextBlock.TextProperty, new Binding("Texte"));
        bloc.Children.Add(texte);

        return bloc;
    }
}
