/*
 * Builds a labelled text field entirely in code. The static constructor installs a default
 * template that stacks a caption, an inner TextBox and a wrapping help line, each bound back to
 * this control's styled properties. Typed text flows both ways between the inner box and Text. The
 * caption and the help line hide when their string is null or empty. HasError turns the :erreur
 * pseudo-class on and off so styles can react to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace RennoNo.Controls;

/// <summary>
/// Champ de saisie souligné des formulaires : un libellé au-dessus, la saisie (une <see cref="TextBox"/>
/// interne, nommée <c>PART_Saisie</c>), puis une aide en dessous. <see cref="HasError"/> pose la classe
/// <c>:erreur</c> sur le champ.
/// </summary>
public class UnderlineTextBox : TemplatedControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<UnderlineTextBox, string?>(nameof(Label));

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<UnderlineTextBox, string?>(nameof(Watermark));

    /// <summary>
    /// Text binds two-way by default, so a view-model binding receives what the user types without
    /// the caller writing Mode=TwoWay.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<UnderlineTextBox, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> HelpTextProperty =
        AvaloniaProperty.Register<UnderlineTextBox, string?>(nameof(HelpText));

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<UnderlineTextBox, bool>(nameof(HasError));

    public static readonly StyledProperty<char> PasswordCharProperty =
        AvaloniaProperty.Register<UnderlineTextBox, char>(nameof(PasswordChar));

    static UnderlineTextBox()
    {
        // Because this overrides the default Template, every instance gets this tree unless a
        // style sets another template. The lambda builds fresh children each time the template is
        // applied.
        TemplateProperty.OverrideDefaultValue<UnderlineTextBox>(new FuncControlTemplate<UnderlineTextBox>((champ, portee) =>
        {
            var libelle = new TextBlock { Classes = { "libelle" } };
            libelle.Bind(TextBlock.TextProperty, champ.GetObservable(LabelProperty));
            // This uses a Binding with a converter rather than the observable. For example, a
            // Label of "" gives IsVisible false, so an empty caption takes no space.
            libelle.Bind(IsVisibleProperty, new Binding(nameof(Label)) { Source = champ, Converter = StringConverters.IsNotNullOrEmpty });

            var saisie = new TextBox { Name = "PART_Saisie" };
            // A two-way Binding with champ as its Source sends typed edits to champ.Text and sends
            // changes from champ.Text back to the box. The one-way GetObservable bindings beside
            // it would not push edits back.
            saisie.Bind(TextBox.TextProperty, new Binding(nameof(Text)) { Source = champ, Mode = BindingMode.TwoWay });
            saisie.Bind(TextBox.WatermarkProperty, champ.GetObservable(WatermarkProperty));
            saisie.Bind(TextBox.PasswordCharProperty, champ.GetObservable(PasswordCharProperty));
            // Registering in the template's name scope lets the inner box be found by the name
            // PART_Saisie.
            saisie.RegisterInNameScope(portee);

            var aide = new TextBlock { Classes = { "aide" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            aide.Bind(TextBlock.TextProperty, champ.GetObservable(HelpTextProperty));
            aide.Bind(IsVisibleProperty, new Binding(nameof(HelpText)) { Source = champ, Converter = StringConverters.IsNotNullOrEmpty });

            return new StackPanel { Spacing = 4, Orientation = Orientation.Vertical, Children = { libelle, saisie, aide } };
        }));
        // The class handler runs on every HasError change of every instance. The test e.NewValue
        // is true removes :erreur for false.
        HasErrorProperty.Changed.AddClassHandler<UnderlineTextBox>((champ, e) => champ.PseudoClasses.Set(":erreur", e.NewValue is true));
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public string? Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public string? HelpText { get => GetValue(HelpTextProperty); set => SetValue(HelpTextProperty, value); }

    public bool HasError { get => GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }

    public char PasswordChar { get => GetValue(PasswordCharProperty); set => SetValue(PasswordCharProperty, value); }
}
