/*
 * Builds the whole support sheet in code: styles, and a host holding a header, a scrolling body
 * and a footer of buttons. The body overlays four states (checking, entry form, received,
 * fallback), each made visible by its own flag on the DataContext. Nearly every control reads and
 * writes that context through path bindings, some negated with a leading "!". Texts come from
 * LocalizeExtension and resources from the view or the application. Named controls are registered
 * in a fresh NameScope, which is attached to the view only once the tree is complete.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Localization;
using RennoNo.Controls;
using RennoNo.ViewModels;
using StringTable = Resources.StringTable;

namespace RennoNo.Views.Rendara;

public partial class FicheDuSupportView : UserControl
{
    private static void PopulateSupportSheet(IServiceProvider serviceProvider, FicheDuSupportView view)
    {
        // The scope is created first and passed down so each builder can register names while it
        // builds; it is attached to the view and completed only at the end.
        var nameScope = new NameScope();

        // The shared styles go first. The three styles after them make the form grid responsive,
        // and they are added in this order so that where two match, the later one's setters win.
        view.Styles.Add((IStyle)CompiledAvaloniaXaml.AppStyleFactory.BuildSharedStyles(serviceProvider));
        // By default the request panel, which carries the second class, sits in grid column 2, to
        // the right of the 32-pixel gap.
        view.Styles.Add(new Style(x => x.OfType<Grid>().Class(StringTable.StringAt560()).Child().OfType<StackPanel>().Class(StringTable.StringAt561()))
        {
            Setters = { new Setter(Grid.ColumnProperty, 2) }
        });
        // When the form grid also carries the class from StringAt558, every StackPanel child spans
        // all three columns.
        view.Styles.Add(new Style(x => x.OfType<Grid>().Class(StringTable.StringAt560()).Class(StringTable.StringAt558()).Child().OfType<StackPanel>())
        {
            Setters = { new Setter(Grid.ColumnSpanProperty, 3) }
        });
        // In that case the request panel also moves to column 0, row 1, 12 pixels below the
        // identity panel, which turns the two columns into one.
        view.Styles.Add(new Style(x => x.OfType<Grid>().Class(StringTable.StringAt560()).Class(StringTable.StringAt558()).Child().OfType<StackPanel>().Class(StringTable.StringAt561()))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.RowProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 0))
            }
        });

        var contentHost = new ContentControl
        {
            Classes = { StringTable.CachedString224(), StringTable.StringAt562() }
        };
        view.Content = contentHost;

        // The header takes its own height, the body takes the rest, and the footer takes its own
        // height; each builder sets its own row.
        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        contentHost.Content = rootGrid;

        rootGrid.Children.Add(BuildHeader(serviceProvider));
        rootGrid.Children.Add(BuildBody(serviceProvider, view, nameScope));
        rootGrid.Children.Add(BuildFooter(serviceProvider));

        // Attaching the scope after all registrations lets InitializeComponent find every named
        // control through FindNameScope; Complete marks the scope as finished.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    private static Grid BuildHeader(IServiceProvider serviceProvider)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(header, 0);

        var title = CreateText(serviceProvider, StringTable.CachedString313(), true);
        title.Classes.Add(StringTable.CachedString225());
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var closeButton = new Button
        {
            Classes = { StringTable.StringAt563() },
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(closeButton, 1);
        BindPath(closeButton, Button.CommandProperty, "FermerCommand");
        // The "!" negates the bound value, so this close button is hidden exactly while the
        // footer's RetourALaConnexionVisible button is shown.
        BindPath(closeButton, Visual.IsVisibleProperty, "!RetourALaConnexionVisible");
        // The same localized key serves as accessible name and tooltip, since the button has no
        // content of its own.
        ApplyLocalized(serviceProvider, closeButton, AutomationProperties.NameProperty, StringTable.StringAt564());
        ApplyLocalized(serviceProvider, closeButton, ToolTip.TipProperty, StringTable.StringAt564());
        header.Children.Add(closeButton);

        return header;
    }

    private static ScrollViewer BuildBody(IServiceProvider serviceProvider, FicheDuSupportView view, INameScope nameScope)
    {
        // Horizontal scrolling is disabled, so content is measured to the viewer's width and
        // wrapping text wraps instead of running off to the right.
        var scroller = new ScrollViewer
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroller, 1);
        Register(nameScope, scroller, StringTable.StringAt546());

        // A Panel places its children in the same space; which state shows depends only on the
        // visibility flags bound below.
        var states = new Panel { Margin = new Thickness(0, 0, 14, 0) };
        scroller.Content = states;

        var checking = CreateText(serviceProvider, StringTable.StringAt565());
        checking.Classes.Add(StringTable.CachedString226());
        BindPath(checking, Visual.IsVisibleProperty, "EnVerification");
        states.Children.Add(checking);

        // Only the entry state gets the name scope, because it holds the form's named fields; the
        // other states register nothing.
        states.Children.Add(BuildEntryState(serviceProvider, view, nameScope));
        states.Children.Add(BuildReceivedState(serviceProvider, view));
        states.Children.Add(BuildFallbackState(serviceProvider, view));

        return scroller;
    }

    private static StackPanel BuildEntryState(IServiceProvider serviceProvider, FicheDuSupportView view, INameScope nameScope)
    {
        var entry = new StackPanel { Spacing = 12 };
        // The whole entry state is shown only while EnSaisie is true.
        BindPath(entry, Visual.IsVisibleProperty, "EnSaisie");

        var intro = CreateText(serviceProvider, StringTable.StringAt566());
        intro.Classes.Add(StringTable.CachedString226());
        entry.Children.Add(intro);

        var linkOption = new StackPanel { Spacing = 2 };
        // The option to link the message to the account appears only when PeutRelier is true.
        BindPath(linkOption, Visual.IsVisibleProperty, "PeutRelier");

        var linkBox = new CheckBox { Classes = { StringTable.CachedString230() } };
        // The binding is two-way, so ticking the box writes RelierAuCompte back. Like every input
        // here, it is disabled while EnvoiEnCours is true.
        BindPath(linkBox, ToggleButton.IsCheckedProperty, "RelierAuCompte", BindingMode.TwoWay);
        BindPath(linkBox, InputElement.IsEnabledProperty, "!EnvoiEnCours");
        var linkText = CreateText(serviceProvider, StringTable.StringAt567());
        linkText.Classes.Add(StringTable.CachedString226());
        linkBox.Content = linkText;
        linkOption.Children.Add(linkBox);

        var linkHint = CreateText(serviceProvider, StringTable.StringAt568());
        linkHint.Classes.Add(StringTable.CachedString221());
        linkHint.Margin = new Thickness(34, 0, 0, 0);
        linkOption.Children.Add(linkHint);
        entry.Children.Add(linkOption);

        var noAccount = CreateText(serviceProvider, StringTable.StringAt569());
        noAccount.Classes.Add(StringTable.CachedString221());
        BindPath(noAccount, Visual.IsVisibleProperty, "SansCompte");
        entry.Children.Add(noAccount);

        entry.Children.Add(BuildForm(serviceProvider, nameScope));

        // The versions line has no fixed text; it shows TexteDesVersions from the DataContext.
        var versions = new TextBlock { Classes = { StringTable.CachedString221() } };
        BindPath(versions, TextBlock.TextProperty, "TexteDesVersions");
        entry.Children.Add(versions);

        var legal = new StackPanel { Spacing = 4 };
        var legalTitle = CreateText(serviceProvider, StringTable.StringAt582());
        legalTitle.Classes.Add(StringTable.CachedString226());
        legal.Children.Add(legalTitle);

        var frenchLaw = CreateText(serviceProvider, StringTable.StringAt498());
        frenchLaw.Classes.Add(StringTable.CachedString221());
        BindPath(frenchLaw, Visual.IsVisibleProperty, "DroitEnFrancais");
        legal.Children.Add(frenchLaw);

        var privacyButton = new Button
        {
            Classes = { StringTable.CachedString228() },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = CreateText(serviceProvider, StringTable.StringAt583())
        };
        BindPath(privacyButton, Button.CommandProperty, "LireLaConfidentialiteCommand");
        legal.Children.Add(privacyButton);

        var siteMuted = CreateText(serviceProvider, StringTable.StringAt584());
        siteMuted.Classes.Add(StringTable.CachedString221());
        siteMuted.Classes.Add(StringTable.StringAt581());
        BindPath(siteMuted, Visual.IsVisibleProperty, "SiteMuet");
        legal.Children.Add(siteMuted);
        entry.Children.Add(legal);

        var community = new StackPanel { Spacing = 8 };
        // A WrapPanel lets the Discord button drop under the invitation when the width is short,
        // and the bottom margins of 6 space the wrapped lines.
        var communityRow = new WrapPanel { Orientation = Orientation.Horizontal };

        var invitation = CreateText(serviceProvider, StringTable.StringAt585());
        invitation.Classes.Add(StringTable.CachedString221());
        invitation.VerticalAlignment = VerticalAlignment.Center;
        invitation.Margin = new Thickness(0, 0, 14, 6);
        communityRow.Children.Add(invitation);

        // CreateDiscordButton builds a fresh button on each call. The fallback state needs its
        // own, because a control can have only one parent.
        var discordButton = CreateDiscordButton(serviceProvider, view);
        discordButton.Margin = new Thickness(0, 0, 0, 6);
        communityRow.Children.Add(discordButton);
        community.Children.Add(communityRow);

        community.Children.Add(CreateDiscordMutedText(serviceProvider));
        entry.Children.Add(community);

        return entry;
    }

    private static Grid BuildForm(IServiceProvider serviceProvider, INameScope nameScope)
    {
        // The grid has two equal columns with a fixed 32-pixel gap between them; the second row is
        // used only when the narrow style moves the request panel down.
        var form = new Grid
        {
            Classes = { StringTable.StringAt560() },
            ColumnDefinitions = new ColumnDefinitions("*,32,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // The grid is registered under a string-table name so it can be found by name in the
        // view's scope.
        Register(nameScope, form, StringTable.StringAt547());

        var identity = new StackPanel { Spacing = 12 };

        // The address field gets a watermark; the pseudo and identifier fields pass null, so no
        // watermark is set on them.
        identity.Children.Add(CreateUnderlineField(serviceProvider, nameScope, StringTable.StringAt548(), StringTable.StringAt571(),
            StringTable.StringAt572(), "Adresse", "AideDeLAdresse", "AdresseEnErreur"));

        // AutreAdresse is written back two-way; the reply field beneath has its own visibility
        // flag, ChampDeLaReponseVisible.
        var otherAddress = new CheckBox { Classes = { StringTable.CachedString230() } };
        BindPath(otherAddress, ToggleButton.IsCheckedProperty, "AutreAdresse", BindingMode.TwoWay);
        BindPath(otherAddress, InputElement.IsEnabledProperty, "!EnvoiEnCours");
        var otherAddressText = CreateText(serviceProvider, StringTable.StringAt573());
        otherAddressText.Classes.Add(StringTable.CachedString226());
        otherAddress.Content = otherAddressText;
        identity.Children.Add(otherAddress);

        var replyField = CreateUnderlineField(serviceProvider, nameScope, StringTable.StringAt549(), StringTable.StringAt574(),
            StringTable.StringAt572(), "AdresseDeReponse", "AideDeLaReponse", "ReponseEnErreur");
        BindPath(replyField, Visual.IsVisibleProperty, "ChampDeLaReponseVisible");
        identity.Children.Add(replyField);

        identity.Children.Add(CreateUnderlineField(serviceProvider, nameScope, StringTable.StringAt550(), StringTable.StringAt575(),
            null, "Pseudo", "ErreurDuPseudo", "PseudoEnErreur"));

        identity.Children.Add(CreateUnderlineField(serviceProvider, nameScope, StringTable.StringAt551(), StringTable.StringAt576(),
            null, "IdentifiantDuCompte", "AideDeLIdentifiant", "IdentifiantEnErreur"));

        form.Children.Add(identity);

        // The request panel carries the class that the styles above place in column 2 or, in the
        // narrow layout, in row 1.
        var request = new StackPanel
        {
            Classes = { StringTable.StringAt561() },
            Spacing = 12
        };
        request.Children.Add(BuildTopicPicker(serviceProvider, nameScope));
        request.Children.Add(BuildMessageEditor(serviceProvider, nameScope));
        form.Children.Add(request);

        return form;
    }

    private static StackPanel BuildTopicPicker(IServiceProvider serviceProvider, INameScope nameScope)
    {
        var topics = new StackPanel { Spacing = 8 };
        Register(nameScope, topics, StringTable.StringAt552());

        var topicsLabel = CreateText(serviceProvider, StringTable.StringAt577());
        topicsLabel.Classes.Add(StringTable.CachedString220());
        Register(nameScope, topicsLabel, StringTable.StringAt553());
        topics.Children.Add(topicsLabel);

        // Each Sujets entry is built through SupportViewBuilder. Its root panel lays out the list,
        // and each SujetDeLaFiche gets a radio button whose bindings read that topic as
        // DataContext. A root that is not a Panel becomes null.
        var topicList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => SupportViewBuilder.BuildRootPanel(serviceProvider) as Panel),
            ItemTemplate = new FuncDataTemplate<SujetDeLaFiche>((_, _) => SupportViewBuilder.BuildRadioButton(serviceProvider) as Control)
        };
        Register(nameScope, topicList, StringTable.StringAt554());
        BindPath(topicList, ItemsControl.ItemsSourceProperty, "Sujets");
        BindPath(topicList, InputElement.IsEnabledProperty, "!EnvoiEnCours");
        // LabeledBy ties the list to its label for assistive technology, which then announces the
        // label for the list.
        AutomationProperties.SetLabeledBy(topicList, topicsLabel);
        topics.Children.Add(topicList);

        var topicError = new TextBlock { Classes = { StringTable.CachedString221(), StringTable.StringAt470() } };
        BindPath(topicError, TextBlock.TextProperty, "ErreurDuSujet");
        BindPath(topicError, Visual.IsVisibleProperty, "SujetEnErreur");
        topics.Children.Add(topicError);

        return topics;
    }

    private static StackPanel BuildMessageEditor(IServiceProvider serviceProvider, INameScope nameScope)
    {
        var message = new StackPanel { Spacing = 8 };

        var messageLabel = CreateText(serviceProvider, StringTable.StringAt578());
        messageLabel.Classes.Add(StringTable.CachedString220());
        Register(nameScope, messageLabel, StringTable.StringAt555());
        message.Children.Add(messageLabel);

        // MaxLength takes the view model's CaracteresTapesAuPlus, so typing stops at that count;
        // the counter below still reports MessageTropLong separately.
        var messageBox = new TextBox
        {
            Classes = { StringTable.StringAt579() },
            MaxLength = FicheDuSupportViewModel.CaracteresTapesAuPlus
        };
        Register(nameScope, messageBox, StringTable.StringAt556());
        // The class is added while MessageEnErreur is true and removed when it turns false, so
        // styles can mark the box.
        messageBox.BindClass(StringTable.CachedString308(), new Binding("MessageEnErreur"), null);
        BindPath(messageBox, TextBox.TextProperty, "TexteDuMessage", BindingMode.TwoWay);
        ApplyLocalized(serviceProvider, messageBox, TextBox.WatermarkProperty, StringTable.StringAt580());
        BindPath(messageBox, InputElement.IsEnabledProperty, "!EnvoiEnCours");
        AutomationProperties.SetLabeledBy(messageBox, messageLabel);
        message.Children.Add(messageBox);

        // Column 0 takes the error text and all spare width; column 1 holds the count at the
        // right.
        var counter = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Register(nameScope, counter, StringTable.StringAt557());

        var messageError = new TextBlock
        {
            Classes = { StringTable.CachedString221(), StringTable.StringAt470() },
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(messageError, 0);
        BindPath(messageError, TextBlock.TextProperty, "ErreurDuMessage");
        BindPath(messageError, Visual.IsVisibleProperty, "MessageEnErreur");
        counter.Children.Add(messageError);

        // Two counters share column 1 and the same text, with opposite visibility on
        // MessageTropLong, so exactly one shows; the second one carries an extra class.
        var count = new TextBlock { Classes = { StringTable.CachedString221() } };
        Grid.SetColumn(count, 1);
        BindPath(count, TextBlock.TextProperty, "CompteDuMessage");
        BindPath(count, Visual.IsVisibleProperty, "!MessageTropLong");
        counter.Children.Add(count);

        var countTooLong = new TextBlock { Classes = { StringTable.CachedString221(), StringTable.StringAt581() } };
        Grid.SetColumn(countTooLong, 1);
        BindPath(countTooLong, TextBlock.TextProperty, "CompteDuMessage");
        BindPath(countTooLong, Visual.IsVisibleProperty, "MessageTropLong");
        counter.Children.Add(countTooLong);

        message.Children.Add(counter);
        return message;
    }

    private static StackPanel BuildReceivedState(IServiceProvider serviceProvider, FicheDuSupportView view)
    {
        var received = new StackPanel { Spacing = 14 };
        // The received state shows while Recue is true. It holds an icon and title banner, the
        // TexteDeLaReception text, and a button bound to EcrireUnAutreMessageCommand.
        BindPath(received, Visual.IsVisibleProperty, "Recue");

        var banner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // The icon geometry is looked up once at build time, so changing that resource later does
        // not reshape the icon.
        var icon = new Path
        {
            Classes = { StringTable.CachedString179() },
            Data = FindStaticResource(view, StringTable.StringAt589()) as Geometry,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(icon, 0);
        // Unlike the geometry, the stroke follows its resource through an observable and updates
        // when that resource changes.
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable(StringTable.CachedString276()));
        banner.Children.Add(icon);

        var bannerTitle = CreateText(serviceProvider, StringTable.StringAt591());
        bannerTitle.Classes.Add(StringTable.StringAt590());
        bannerTitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(bannerTitle, 1);
        banner.Children.Add(bannerTitle);
        received.Children.Add(banner);

        var receivedText = new TextBlock { Classes = { StringTable.CachedString226() } };
        BindPath(receivedText, TextBlock.TextProperty, "TexteDeLaReception");
        received.Children.Add(receivedText);

        var anotherMessage = new Button
        {
            Classes = { StringTable.CachedString228() },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = CreateText(serviceProvider, StringTable.StringAt592())
        };
        BindPath(anotherMessage, Button.CommandProperty, "EcrireUnAutreMessageCommand");
        received.Children.Add(anotherMessage);

        return received;
    }

    private static StackPanel BuildFallbackState(IServiceProvider serviceProvider, FicheDuSupportView view)
    {
        var fallback = new StackPanel { Spacing = 14 };
        BindPath(fallback, Visual.IsVisibleProperty, "EnRepli");

        var banner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // The fallback state shows while EnRepli is true. Its icon is aligned to the top with a
        // 3-pixel drop so it stays beside the first line of the text when that text wraps.
        var icon = new Path
        {
            Classes = { StringTable.CachedString179() },
            Data = FindStaticResource(view, StringTable.CachedString354()) as Geometry,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 12, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable(StringTable.CachedString277()));
        banner.Children.Add(icon);

        var fallbackText = new TextBlock { Classes = { StringTable.CachedString226() } };
        Grid.SetColumn(fallbackText, 1);
        BindPath(fallbackText, TextBlock.TextProperty, "TexteDuRepli");
        banner.Children.Add(fallbackText);
        fallback.Children.Add(banner);

        // A SelectableTextBlock lets the support address be selected by hand, next to the copy
        // button.
        var supportAddress = new SelectableTextBlock { Classes = { StringTable.StringAt593() } };
        BindPath(supportAddress, TextBlock.TextProperty, "AdresseDuSupport");
        fallback.Children.Add(supportAddress);

        var actions = new WrapPanel { Orientation = Orientation.Horizontal };

        var copyAddress = CreateActionButton();
        BindPath(copyAddress, Button.CommandProperty, "CopierLAdresseCommand");
        // The button's label switches between its two keys on AdresseCopiee; see
        // CreateToggledContent.
        copyAddress.Content = CreateToggledContent(serviceProvider, StringTable.StringAt594(), StringTable.StringAt595(), "AdresseCopiee");
        actions.Children.Add(copyAddress);

        var copyMessage = CreateActionButton();
        BindPath(copyMessage, Button.CommandProperty, "CopierMonMessageCommand");
        // Copying the message and retrying each appear only when their own flag is true:
        // CopierMonMessagePossible or ReessaiPossible.
        BindPath(copyMessage, Visual.IsVisibleProperty, "CopierMonMessagePossible");
        copyMessage.Content = CreateToggledContent(serviceProvider, StringTable.StringAt596(), StringTable.StringAt597(), "MessageCopie");
        actions.Children.Add(copyMessage);

        var retry = CreateActionButton();
        BindPath(retry, Button.CommandProperty, "ReessayerCommand");
        BindPath(retry, Visual.IsVisibleProperty, "ReessaiPossible");
        retry.Content = CreateText(serviceProvider, StringTable.CachedString195());
        actions.Children.Add(retry);

        fallback.Children.Add(actions);

        var copyRefused = CreateText(serviceProvider, StringTable.StringAt598());
        copyRefused.Classes.Add(StringTable.CachedString221());
        copyRefused.Classes.Add(StringTable.StringAt581());
        // Each refusal note appears on its own flag, so a failed address copy and a failed message
        // copy are reported separately.
        BindPath(copyRefused, Visual.IsVisibleProperty, "CopieRefusee");
        fallback.Children.Add(copyRefused);

        var messageCopyRefused = CreateText(serviceProvider, StringTable.StringAt599());
        messageCopyRefused.Classes.Add(StringTable.CachedString221());
        messageCopyRefused.Classes.Add(StringTable.StringAt581());
        BindPath(messageCopyRefused, Visual.IsVisibleProperty, "CopieDuMessageRefusee");
        fallback.Children.Add(messageCopyRefused);

        var backToMessage = new Button
        {
            Classes = { StringTable.CachedString228() },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = CreateText(serviceProvider, StringTable.StringAt600())
        };
        BindPath(backToMessage, Button.CommandProperty, "RevenirAuMessageCommand");
        BindPath(backToMessage, Visual.IsVisibleProperty, "RetourAuMessagePossible");
        fallback.Children.Add(backToMessage);

        var community = new StackPanel { Spacing = 8 };
        var invitation = CreateText(serviceProvider, StringTable.StringAt585());
        invitation.Classes.Add(StringTable.CachedString221());
        community.Children.Add(invitation);

        // This is a second Discord button for this state, aligned left because it is not in a wrap
        // row here.
        var discordButton = CreateDiscordButton(serviceProvider, view);
        discordButton.HorizontalAlignment = HorizontalAlignment.Left;
        community.Children.Add(discordButton);

        community.Children.Add(CreateDiscordMutedText(serviceProvider));
        fallback.Children.Add(community);

        return fallback;
    }

    private static Grid BuildFooter(IServiceProvider serviceProvider)
    {
        // The star column pushes the button row, which sits in the Auto column, to the right edge.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(footer, 2);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        Grid.SetColumn(buttons, 1);

        // The three close buttons share FermerCommand and differ only in label and visibility
        // flag. Which label the footer shows depends on RetourALaConnexionVisible, AnnulerVisible
        // and FermerVisible.
        buttons.Children.Add(CreateCloseButton(serviceProvider, "RetourALaConnexionVisible", StringTable.StringAt601()));
        buttons.Children.Add(CreateCloseButton(serviceProvider, "AnnulerVisible", StringTable.CachedString347()));
        buttons.Children.Add(CreateCloseButton(serviceProvider, "FermerVisible", StringTable.CachedString188()));

        var sendButton = new Button
        {
            Classes = { StringTable.StringAt602() },
            Height = 44
        };
        // Send runs EnvoyerCommand, shows only in the entry state, and is disabled while a send is
        // running.
        BindPath(sendButton, Button.CommandProperty, "EnvoyerCommand");
        BindPath(sendButton, Visual.IsVisibleProperty, "EnSaisie");
        BindPath(sendButton, InputElement.IsEnabledProperty, "!EnvoiEnCours");

        // Both labels sit in one Panel and swap on EnvoiEnCours, so the sending text replaces the
        // send text while a send runs.
        var sendContent = new Panel();
        var sendText = CreateText(serviceProvider, StringTable.StringAt603(), true);
        BindPath(sendText, Visual.IsVisibleProperty, "!EnvoiEnCours");
        sendContent.Children.Add(sendText);
        var sendingText = CreateText(serviceProvider, StringTable.StringAt604(), true);
        BindPath(sendingText, Visual.IsVisibleProperty, "EnvoiEnCours");
        sendContent.Children.Add(sendingText);
        sendButton.Content = sendContent;
        buttons.Children.Add(sendButton);

        footer.Children.Add(buttons);
        return footer;
    }

    /// <summary>
    /// Builds one close-style button; visibilityPath is bound exactly as given, so a caller may
    /// pass a negated path.
    /// </summary>
    private static Button CreateCloseButton(IServiceProvider serviceProvider, string visibilityPath, string textKey)
    {
        var button = new Button
        {
            Classes = { StringTable.CachedString233() },
            Content = CreateText(serviceProvider, textKey, true)
        };
        BindPath(button, Button.CommandProperty, "FermerCommand");
        BindPath(button, Visual.IsVisibleProperty, visibilityPath);
        return button;
    }

    /// <summary>
    /// Margins of 8 on the right and bottom space the buttons apart both along a row and across
    /// wrapped rows.
    /// </summary>
    private static Button CreateActionButton()
        => new Button
        {
            Classes = { StringTable.CachedString233(), StringTable.StringAt586() },
            Margin = new Thickness(0, 0, 8, 8)
        };

    /// <summary>
    /// Builds two texts that swap on one flag. For example, with statePath AdresseCopiee the off
    /// text binds to "!AdresseCopiee" and shows while the flag is false, and the on text shows
    /// while it is true.
    /// </summary>
    private static Panel CreateToggledContent(IServiceProvider serviceProvider, string offKey, string onKey, string statePath)
    {
        var content = new Panel();
        var offText = CreateText(serviceProvider, offKey);
        BindPath(offText, Visual.IsVisibleProperty, "!" + statePath);
        content.Children.Add(offText);
        var onText = CreateText(serviceProvider, onKey);
        BindPath(onText, Visual.IsVisibleProperty, statePath);
        content.Children.Add(onText);
        return content;
    }

    /// <summary>
    /// Each call makes a new button with its own icon and label; the icon's shape and fill are
    /// looked up from resources once, when the button is built.
    /// </summary>
    private static Button CreateDiscordButton(IServiceProvider serviceProvider, FicheDuSupportView view)
    {
        var button = new Button { Classes = { StringTable.CachedString233(), StringTable.StringAt586() } };
        BindPath(button, Button.CommandProperty, "RejoindreLeDiscordCommand");
        ApplyLocalized(serviceProvider, button, AutomationProperties.NameProperty, StringTable.StringAt487());
        ApplyLocalized(serviceProvider, button, ToolTip.TipProperty, StringTable.StringAt487());

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        content.Children.Add(new Path
        {
            Classes = { StringTable.StringAt587() },
            Data = FindStaticResource(view, StringTable.StringAt488()) as Geometry,
            Fill = FindStaticResource(view, StringTable.StringAt489()) as IBrush
        });
        content.Children.Add(CreateText(serviceProvider, StringTable.StringAt487()));
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Each call makes its own note, shown while DiscordMuet is true.
    /// </summary>
    private static TextBlock CreateDiscordMutedText(IServiceProvider serviceProvider)
    {
        var muted = CreateText(serviceProvider, StringTable.StringAt588());
        muted.Classes.Add(StringTable.CachedString221());
        muted.Classes.Add(StringTable.StringAt581());
        BindPath(muted, Visual.IsVisibleProperty, "DiscordMuet");
        return muted;
    }

    /// <summary>
    /// Sets up one labelled field: it is registered in the scope under name, and its label and
    /// optional watermark are localized. Its text is bound two-way to textPath, help and error use
    /// their properties' default modes, and input is disabled during a send.
    /// </summary>
    private static UnderlineTextBox CreateUnderlineField(IServiceProvider serviceProvider, INameScope nameScope, string name, string labelKey,
        string? watermarkKey, string textPath, string helpTextPath, string errorPath)
    {
        var field = new UnderlineTextBox { Classes = { StringTable.StringAt570() } };
        Register(nameScope, field, name);
        ApplyLocalized(serviceProvider, field, UnderlineTextBox.LabelProperty, labelKey);
        if (watermarkKey != null)
            ApplyLocalized(serviceProvider, field, UnderlineTextBox.WatermarkProperty, watermarkKey);
        BindPath(field, UnderlineTextBox.TextProperty, textPath, BindingMode.TwoWay);
        BindPath(field, UnderlineTextBox.HelpTextProperty, helpTextPath);
        BindPath(field, UnderlineTextBox.HasErrorProperty, errorPath);
        BindPath(field, InputElement.IsEnabledProperty, "!EnvoiEnCours");
        return field;
    }

    private static TextBlock CreateText(IServiceProvider serviceProvider, string key, bool capitals = false)
    {
        var text = new TextBlock();
        // The capitals flag reaches LocalizeExtension.Capitales; it is used for the title, the
        // close labels and the send labels.
        ApplyLocalized(serviceProvider, text, TextBlock.TextProperty, key, capitals);
        return text;
    }

    private static void ApplyLocalized(IServiceProvider serviceProvider, AvaloniaObject target, AvaloniaProperty property, string key, bool capitals = false)
    {
        // ProvideValue yields either a binding, which is attached so the property keeps tracking
        // it, or a plain value, which is set once.
        var localize = new LocalizeExtension(key);
        // Capitales is set only when requested, leaving the extension's default otherwise.
        if (capitals)
            localize.Capitales = true;
        var value = localize.ProvideValue(serviceProvider);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Paths resolve against the DataContext. BindingMode.Default lets each property use its own
    /// default mode, so editable fields pass TwoWay explicitly.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
        => target.Bind(property, new Binding(path, mode));

    /// <summary>
    /// Looks the key up through the view's own resource lookup first and falls back to the
    /// application's resources; returns null if neither has it.
    /// </summary>
    private static object? FindStaticResource(FicheDuSupportView view, object key)
        => view.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    /// <summary>
    /// Sets Name as well as registering, so the element carries the same name it is found under.
    /// </summary>
    private static void Register(INameScope nameScope, StyledElement element, string name)
    {
        element.Name = name;
        nameScope.Register(name, element);
    }
}
