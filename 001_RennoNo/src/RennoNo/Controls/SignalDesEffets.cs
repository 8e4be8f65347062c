using App.Effects;
using Avalonia;
using Avalonia.Input;
using RennoNo.Effets;

namespace RennoNo.Controls;

/// <summary>
/// Le signal que le bouton de l'action principale donne aux effets : posé à vrai sur un élément,
/// son survol et sa pression passent au régime du titre (<see cref="RegimeDuTitre.JouerSurvole"/>,
/// <see cref="RegimeDuTitre.JouerPresse"/>), qui s'anime en réponse.
/// </summary>
public static class SignalDesEffets
{
    public static readonly AttachedProperty<bool> JouerProperty =
        AvaloniaProperty.RegisterAttached<InputElement, bool>("Jouer", typeof(SignalDesEffets));

    static SignalDesEffets()
    {
        JouerProperty.Changed.AddClassHandler<InputElement>((element, e) =>
        {
            element.PropertyChanged -= QuandLElementChange;
            if (e.GetNewValue<bool>())
                element.PropertyChanged += QuandLElementChange;
            else
                Signaler(element, false, false);
        });
    }

    public static bool GetJouer(InputElement element) => element.GetValue(JouerProperty);

    public static void SetJouer(InputElement element, bool valeur) => element.SetValue(JouerProperty, valeur);

    private static void QuandLElementChange(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is not InputElement element)
            return;
        if (e.Property == InputElement.IsPointerOverProperty || e.Property.Name == "IsPressed" || e.Property == InputElement.IsEffectivelyEnabledProperty)
        {
            bool actif = element.IsEffectivelyEnabled;
            bool presse = element is Avalonia.Controls.Button { IsPressed: true };
            Signaler(element, actif && element.IsPointerOver, actif && presse);
        }
    }

    private static void Signaler(InputElement element, bool survole, bool presse)
    {
        RenderContext.SetRegime(RegimeDuTitre.JouerSurvole, survole);
        RenderContext.SetRegime(RegimeDuTitre.JouerPresse, presse);
    }
}
