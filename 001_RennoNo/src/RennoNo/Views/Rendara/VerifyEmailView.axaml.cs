/*
 * Builds a verification-code screen in code: a width-capped column pinned to the bottom, with a
 * titled header and a card holding instructions, a status line, a code entry box, a verify button
 * and two link buttons. The constructor calls InitializeComponent, which assembles the tree from
 * BuildHeader and BuildCard. Controls get their data through bindings, by property name, against
 * the inherited DataContext (Ton, Message, Code, IsBusy and three commands), so the view model
 * must expose those names. Style classes and localization keys come from StringTable accessors,
 * and SetLocalized applies each localized value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Localization;
using RennoNo.Controls;
using StringTable = Resources.StringTable;

namespace RennoNo.Views.Rendara
{
    public class VerifyEmailView : UserControl
    {
        public VerifyEmailView()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// Passing false returns at once and leaves Content unset; the constructor always passes
        /// true.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (!loadXaml)
                return;

            var root = new Grid
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };

            var layout = new Grid
            {
                MaxWidth = 540,
                Margin = new Thickness(24, 12, 24, 28),
                VerticalAlignment = VerticalAlignment.Bottom,
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            root.Children.Add(layout);

            layout.Children.Add(BuildHeader());
            layout.Children.Add(BuildCard());

            Content = root;
        }

        private static Grid BuildHeader()
        {
            // The two star columns share the leftover width equally, so the rectangles stretch
            // evenly on either side of the auto-sized title.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Margin = new Thickness(0, 0, 0, 14)
            };
            Grid.SetRow(header, 0);

            var leftLine = new Rectangle();
            Grid.SetColumn(leftLine, 0);
            leftLine.Classes.Add(StringTable.StringAt609());
            leftLine.Classes.Add(StringTable.StringAt610());
            header.Children.Add(leftLine);

            var title = new TextBlock();
            Grid.SetColumn(title, 1);
            title.Classes.Add(StringTable.StringAt611());
            SetLocalized(title, TextBlock.TextProperty, new LocalizeExtension(StringTable.StringAt697()) { Capitales = true });
            header.Children.Add(title);

            var rightLine = new Rectangle();
            Grid.SetColumn(rightLine, 2);
            rightLine.Classes.Add(StringTable.StringAt609());
            rightLine.Classes.Add(StringTable.StringAt613());
            header.Children.Add(rightLine);

            return header;
        }

        private static ContentControl BuildCard()
        {
            var card = new ContentControl();
            Grid.SetRow(card, 1);
            card.Classes.Add(StringTable.CachedString224());

            // Only row 2, the scroller, is star-sized, so it takes the leftover height and the
            // code box scrolls vertically when space runs short.
            var body = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto")
            };
            card.Content = body;

            var instructions = new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(instructions, 0);
            instructions.Classes.Add(StringTable.StringAt698());
            SetLocalized(instructions, TextBlock.TextProperty, new LocalizeExtension(StringTable.StringAt699()));
            body.Children.Add(instructions);

            var status = new StatusLine
            {
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(status, 1);
            status.Classes.Add(StringTable.StringAt579());
            // Ton and Message are read from the DataContext, as are the Code, IsBusy and command
            // bindings below.
            status.Bind(StatusLine.TonProperty, new Binding("Ton"));
            status.Bind(StatusLine.MessageProperty, new Binding("Message"));
            // With a null or empty Message the status line is hidden, and its Auto row then takes
            // no height.
            status.Bind(IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });
            body.Children.Add(status);

            var scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(scroller, 2);

            var codeBox = new UnderlineTextBox();
            codeBox.Classes.Add(StringTable.StringAt570());
            SetLocalized(codeBox, UnderlineTextBox.LabelProperty, new LocalizeExtension(StringTable.StringAt700()));
            SetLocalized(codeBox, UnderlineTextBox.WatermarkProperty, new LocalizeExtension(StringTable.StringAt701()));
            // TwoWay sends typed text back to Code, so the command bound to the verify button can
            // read it.
            codeBox.Bind(UnderlineTextBox.TextProperty, new Binding("Code") { Mode = BindingMode.TwoWay });
            codeBox.Bind(IsEnabledProperty, NotBusy());
            scroller.Content = codeBox;
            body.Children.Add(scroller);

            var verifyButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 24, 0, 0)
            };
            Grid.SetRow(verifyButton, 3);
            verifyButton.Classes.Add(StringTable.StringAt602());
            verifyButton.Bind(Button.CommandProperty, new Binding("VerifyCommand"));
            verifyButton.Bind(IsEnabledProperty, NotBusy());
            verifyButton.Content = LocalizedText(StringTable.StringAt702());
            body.Children.Add(verifyButton);

            var links = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(links, 4);

            // Unlike the other two buttons, this one has no NotBusy binding, so its enabled state
            // does not follow IsBusy.
            var backButton = new Button
            {
                Margin = new Thickness(12, 0, 12, 0)
            };
            backButton.Classes.Add(StringTable.CachedString228());
            backButton.Bind(Button.CommandProperty, new Binding("BackToLoginCommand"));
            backButton.Content = LocalizedText(StringTable.StringAt703());
            links.Children.Add(backButton);

            var supportButton = new Button
            {
                Margin = new Thickness(12, 0, 12, 0)
            };
            supportButton.Classes.Add(StringTable.CachedString228());
            supportButton.Bind(Button.CommandProperty, new Binding("ContacterLeSupportCommand"));
            supportButton.Bind(IsEnabledProperty, NotBusy());
            supportButton.Content = LocalizedText(StringTable.CachedString104());
            links.Children.Add(supportButton);

            body.Children.Add(links);

            return card;
        }

        /// <summary>
        /// A new Binding is built on each call, so each target gets its own instance; IsBusy true
        /// gives IsEnabled false.
        /// </summary>
        private static Binding NotBusy()
        {
            return new Binding("IsBusy") { Converter = BoolConverters.Not };
        }

        /// <summary>
        /// Used for the button captions: the key is localized into a fresh TextBlock that becomes
        /// the button content.
        /// </summary>
        private static TextBlock LocalizedText(string key)
        {
            var text = new TextBlock();
            SetLocalized(text, TextBlock.TextProperty, new LocalizeExtension(key));
            return text;
        }

        /// <summary>
        /// ProvideValue is called with no service provider. If it returns an IBinding, the property
        /// is bound to it and can change later; any other result is set once as a fixed value.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, LocalizeExtension extension)
        {
            var value = extension.ProvideValue(null);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
