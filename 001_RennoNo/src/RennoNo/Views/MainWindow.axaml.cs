using System;
using App.Effects;
using Auth;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Buffers;
using Launcher;
using Localization;
using RennoNo.Controls;
using RennoNo.Controls.Rendara;
using RennoNo.Converters;
using RennoNo.Effets;
using RennoNo.Effets.Rendara;
using RennoNo.ViewModels;
using Resources;

namespace RennoNo.Views;

public partial class MainWindow : Window
{
    public static readonly StyledProperty<Rect> PastilleDuTitreProperty =
        AvaloniaProperty.Register<MainWindow, Rect>( StringTable.CachedString156(), defaultBindingMode: BindingMode.OneWay );

    /// <summary>Le type de la vue du rendara propre à la connexion, s'il existe.</summary>
    public static Type? VueDuRendaraDeLaConnexion { get; } =
        Type.GetType( ViewLocator.NomDeLaVueDuRendara( typeof( LoginView ).FullName ) );

    #region Connexion du rendara à sa vue

    /// <summary>Lie l'emblème, son anneau, sa phrase et son pourcentage à l'action que porte le contexte.</summary>
    public static void LierALAction( EmblemeDuRendara embleme, AnneauDuRendara anneau, TextBlock phrase, TextBlock pourcentage )
    {
        ArgumentNullException.ThrowIfNull( embleme, StringTable.CachedString135() );
        ArgumentNullException.ThrowIfNull( anneau, StringTable.CachedString136() );
        ArgumentNullException.ThrowIfNull( phrase, StringTable.CachedString137() );
        ArgumentNullException.ThrowIfNull( pourcentage, StringTable.CachedString138() );

        embleme.Bind( EmblemeDuRendara.GabaritProperty, LienALAction( StringTable.CachedString139(), a => a.GabaritDeLEmbleme, GabaritDuMot.Commande ) );
        embleme.Bind( EmblemeDuRendara.EteintProperty, LienALAction( StringTable.CachedString140(), a => a.EmblemeEteint, false ) );
        embleme.Bind( EmblemeDuRendara.LibelleProperty, LienALAction<string>( StringTable.CachedString141(), a => a.LibelleDeLEmbleme, null! ) );
        embleme.Bind( EmblemeDuRendara.AideProperty, LienALAction<string>( StringTable.CachedString142(), a => a.AideDeLEmbleme, null! ) );
        embleme.Bind( InputElement.IsEnabledProperty, LienALAction( StringTable.CachedString143(), a => a.EmblemeActif, false ) );
        embleme.Bind( Button.IsDefaultProperty, LienALAction( StringTable.CachedString144(), a => a.EmblemeParDefaut, false ) );
        embleme.Bind( Button.CommandProperty,
            embleme.GetObservable( StyledElement.DataContextProperty, ( object? ecran ) => ( ecran as IActionDeLEmbleme )?.CommandeDeLEmbleme ) );

        anneau.Bind( AnneauDuRendara.EtatProperty, embleme.GetObservable( EmblemeDuRendara.EtatDeLAnneauProperty ) );
        anneau.Bind( AnneauDuRendara.ProgressionProperty, LienALAction( StringTable.CachedString145(), a => a.ProgressionDeLEmbleme, -1d ) );

        phrase.Bind( TextBlock.TextProperty,
            embleme.GetObservable( EmblemeDuRendara.AideProperty, ( string? aide ) => Capitales.Appliquer( aide ?? string.Empty ) ) );
        phrase.Bind( Visual.IsVisibleProperty,
            embleme.GetObservable( EmblemeDuRendara.GabaritProperty, ( GabaritDuMot gabarit ) => gabarit != GabaritDuMot.Progression ) );

        CompiledBindingExtension lienDuPourcentage = new( new CompiledBindingPathBuilder()
            .Property( new ClrPropertyInfo( StringTable.CachedString146(),
                    ecran => ( ecran as DashboardViewModel )?.TexteDuPourcentage ?? string.Empty, null, typeof( string ) ),
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor )
            .Build() )
        {
            FallbackValue = string.Empty,
        };
        pourcentage.Bind( TextBlock.TextProperty, lienDuPourcentage );
        pourcentage.Bind( Visual.IsVisibleProperty,
            embleme.GetObservable( EmblemeDuRendara.GabaritProperty, ( GabaritDuMot gabarit ) => gabarit == GabaritDuMot.Progression ) );
    }

    /// <summary>Un lien vers un membre de l'action du contexte, avec sa valeur de repli.</summary>
    private static CompiledBindingExtension LienALAction<T>( string membre, Func<IActionDeLEmbleme, T> lire, T repli )
    {
        CompiledBindingExtension lien = new( new CompiledBindingPathBuilder()
            .Property( new ClrPropertyInfo( membre,
                    ecran => ecran is IActionDeLEmbleme action ? lire( action ) : repli, null, typeof( T ) ),
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor )
            .Build() )
        {
            FallbackValue = repli,
        };
        return lien;
    }

    /// <summary>Vrai si le pointeur tombe sur un élément qui réclame le geste — pas de déplacement.</summary>
    private static bool EstInteractif(Visual visuel)
        => visuel.FindAncestorOfType<Button>() is not null
            || visuel.FindAncestorOfType<TextBox>() is not null
            || visuel.FindAncestorOfType<ScrollBar>() is not null
            || visuel.FindAncestorOfType<ListBoxItem>() is not null;

    private void AuClicReduire(object? sender, RoutedEventArgs e) => WindowState = Avalonia.Controls.WindowState.Minimized;

    private void AuClicFermer(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Le bouton de fermer rend la main d'abord ; la fermeture suit.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // Une fermeture déjà annulée, déjà reposée, ou sans écran, n'attend rien du poste.
        if (e.Cancel || _fermetureRendue || Ecran is null)
            return;

        if (Ecran.RetenirLaFermeture(e.CloseReason == WindowCloseReason.WindowClosing, FermerPourDeBon))
            e.Cancel = true;
    }

    /// <summary>Annule une fermeture en cours pour rendre la fenêtre à ses réglages.</summary>
    public bool AnnulerLaFermeture() => !_fermetureRendue && !_fermee && ( Ecran?.AnnulerLaFermeture() ?? false );

    /// <summary>Ferme pour de bon, après le repos des réglages.</summary>
    /// <remarks>
    /// Le repos s'achève sur le dispatcher : la fenêtre se ferme alors, ou bien elle a déjà été
    /// fermée ailleurs et cet appel retomberait sur un arbre vide — on n'y replonge pas.
    /// </remarks>
    private void FermerPourDeBon()
    {
        _fermetureRendue = true;
        Dispatcher.UIThread.Post(() => { if (!_fermee) Close(); });
    }

    /// <summary>Déplace la fenêtre par un clic-glissé dans la bande du rendara.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        double hauteur = BuildFlags.Rendara ? 52 : Bounds.Height * FractionBandeDeDeplacement;
        if (e.GetPosition(this).Y > hauteur) return;

        if (e.Source is Visual visuel && EstInteractif(visuel))
            return;

        BeginMoveDrag(e);
    }

    #endregion

    #region L'emblème du rendara dans la fenêtre

    /// <summary>Vrai si la bande de l'emblème se pose sous le rendara : à la connexion, sans vue du rendara propre.</summary>
    public static bool EmblemeDuMetalSousLeRendara( object? ecran, Type? vueDuRendaraDeLaConnexion )
        => ecran is LoginViewModel && vueDuRendaraDeLaConnexion is null;

    /// <summary>
    /// Ajoute la bande de l'emblème juste au-dessus de la couche du rendara quand l'étape la demande,
    /// et la retire sinon.
    /// </summary>
    private void PoserLEmblemeDuMetal()
    {
        if ( _bandeDeLEmblemeDuMetal is not { } champ ||
             _coucheDeLEmblemeDuRendara is not { Parent: Panel champAncetre } )
            return;

        bool ici = EmblemeDuMetalSousLeRendara( Modele?.ContentVm, VueDuRendaraDeLaConnexion );

        if ( ici == ( champ.Parent is not null ) )
            return;

        if ( ici )
            champAncetre.Children.Insert( champAncetre.Children.IndexOf( _coucheDeLEmblemeDuRendara ) + 1, champ );
        else
            champAncetre.Children.Remove( champ );
    }

    #endregion

    /// <summary>Pose le corps de l'emblème du rendara à chaque changement de place et de taille de la fenêtre.</summary>
    private void PlacerLEmbleme(Avalonia.Size taille)
    {
        if ( _piecesDeLEmbleme is not var (embleme, anneau, phrase, dates) )
            return;

        BlackHoleLayout place = BlackHoleLayout.CreateLayout( taille.Width, taille.Height, _ecranDuRendara );

        Placer( embleme, place.Anneau );
        Placer( anneau, place.Anneau );
        Placer( phrase, place.Invite );
        Placer( dates, place.Pourcentage );
    }

    private static void Placer( Control piece, Rect place )
    {
        piece.Margin = new Thickness( place.X, place.Y, 0, 0 );
        piece.Width = place.Width;
        piece.Height = place.Height;
    }

    #region La taille posée à l'ouverture

    /// <summary>Pose la taille d'ouverture, sur l'écran où est la fenêtre, avant qu'elle ne se montre.</summary>
    private void PoserLaTailleDOuverture()
    {
        if ( Avalonia.Controls.Design.IsDesignMode )
            return;

        Screen? ecran = EcranDOuverture();
        if ( ecran is null ||
            WindowPlacement.Compute( ecran.WorkingArea, ecran.Scaling, MinWidth, MinHeight ) is not { } taille )
            return;

        Width = taille.Largeur;
        Height = taille.Hauteur;
        Position = taille.Position;
    }

    /// <summary>Pose une taille de reprise du poste d'écran, si la géométrie la permet.</summary>
    /// <returns>La place posée ; <c>null</c> si l'écran manque ou si la place gardée n'a rien à poser.</returns>
    public WindowPlacement? PoserLaTailleGardee( Dimensions gardee )
    {
        Screen? ecran = EcranDOuverture();

        if ( ecran is null ||
            WindowPlacement.Compute( ecran.WorkingArea, ecran.Scaling, gardee, MinWidth, MinHeight ) is not { } taille )
            return null;

        Width = taille.Largeur;
        Height = taille.Hauteur;
        Position = taille.Position;

        return taille;
    }

    /// <summary>L'écran où est la fenêtre ; celui où elle va naître, avant qu'on ne la montre.</summary>
    private Screen? EcranDOuverture()
    {
        try
        {
            return Screens.ScreenFromWindow( this ) ?? Screens.ScreenFromPoint( Position ) ?? Screens.Primary;
        }
        catch ( InvalidOperationException )
        {
            return null;
        }
    }

    #endregion

    private void RedessinerALaTaillePosee()
    {
        Cockpit?.InvalidateVisual();
        Embleme?.InvalidateVisual();
    }

    private bool SceneEstDansLeJeu() => Modele?.Scene == EtatDeLaScene.DansLeJeu;
    private void AuChangementDeScene( object? sender, EventArgs e ) => SuivreLaScene();
    private void AppliquerFondVivant( bool vivant ) { if ( Cockpit is not null ) Cockpit.FondVivant = vivant; }
    private bool ImageFixeEstExigee() => Ecran?.ImageFixeExigee ?? false;
    private bool SceneEstEnJeu() => Modele?.Scene == EtatDeLaScene.DansLeJeu;
    private void AppliquerMouvementReduit( object? sender, EventArgs e ) => Classes.Set( StringTable.CachedString126(), RenderContext.Horloge.MouvementReduit );

    private void PlanifierRedessin() => Dispatcher.UIThread.Post( RedessinerALaTaillePosee );

    private void AuRedimensionnementFenetre( object? sender, WindowResizedEventArgs e ) => _taillePosee.GesteDuJoueur = e.Reason == WindowResizeReason.User;

    private void LibererTaillePosee( object? sender, EventArgs e ) => _taillePosee.Dispose();

    private void AuChangementDeLaBandeDuTitre( object? sender, AvaloniaPropertyChangedEventArgs e )
    {
        if ( e.Property == TitreVivant.BandeDeLaPastilleProperty )
            PastilleDuTitre = Titre.BandeDeLaPastille;
    }

    private void AuPointeurDeplace( object? sender, PointerEventArgs e )
    {
        Titre?.SuivreLePointeur( e.GetPosition( this ), Bounds.Size );
        Lumiere?.SuivreLePointeur( e.GetPosition( this ) );
    }

    private void AuPointeurQuitte( object? sender, PointerEventArgs e )
    {
        Titre?.SuivreLePointeur( default, Bounds.Size );
        Lumiere?.SuivreLePointeur( default );
    }

    private bool LumiereEstEteinte() => Lumiere?.Eteint == true;

    private void JournaliserBilan( object? sender, EventArgs e )
    {
        Logger.Courant.Info(
            $"{StringTable.CachedString157()}{RenderContext.Horloge.ImagesDonnees}{StringTable.CachedString158()}{RenderContext.Horloge.BattementsRecus}{StringTable.CachedString159()}{Titre?.Bilan()}{StringTable.CachedString160()}{Embleme?.Bilan()}{StringTable.CachedString160()}{Cockpit?.Bilan()}{StringTable.CachedString160()}{_curseurs.DescribeState()}{StringTable.CachedString160()}{RennoNo.Controls.ImageDuFond.DeLaFenetre.Reserve.Describe()}{StringTable.CachedString160()}{_sommeil?.DescribeState()}{StringTable.CachedString17()}" );
    }

    private void LibererCurseurs( object? sender, EventArgs e )
    {
        _curseurs.Dispose();
    }

    private void RelancerLaMusique( object? sender, EventArgs e )
    {
        // On ne prend pas la main pendant que l'ouverture et la scène inaugurale se montrent.
        Dispatcher.UIThread.Post( () => Modele?.Musique.Open(), DispatcherPriority.Background );
    }

    private void AuChangementEtatFenetre( object? sender, AvaloniaPropertyChangedEventArgs e )
    {
        if ( e.Property == Window.WindowStateProperty || e.Property == Visual.IsVisibleProperty )
            Modele?.Musique.SetWindowHidden( WindowState == Avalonia.Controls.WindowState.Minimized || !IsVisible );
    }

    private void LibererMusique( object? sender, EventArgs e ) => Modele?.Musique.Dispose();

    private void MarquerFermee( object? sender, EventArgs e ) => _fermee = true;

    private void AuDemandeDeSons( object? sender, EventArgs e ) => Modele?.Sons.Prepare();

    private void LibererSons( object? sender, EventArgs e ) => Modele?.Sons.Dispose();

    private void AuChangementDeTaille( object? sender, SizeChangedEventArgs e ) => PlacerLEmbleme( e.NewSize );
}
