/*
 * Wires hover and click sounds onto every Button and MenuItem through class handlers that
 * Initialize installs once, and it also stores the accessor used to reach the sound service. Each
 * handler filters the event with IsRealPointerEvent and IsSoundTarget, and click handlers also
 * check the source and the attached property. A handler that passes asks the service to Play
 * the matching SonDuLauncher value for the control. If Initialize was never called, or the
 * accessor returns null, the handlers do nothing.
 */
namespace Auth;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

using RennoNo.Sons;

/// <summary>
/// Les sons du survol et du clic des boutons et des menus, avec une propriété attachée par contrôle
/// </summary>
public static class ControlFlags
{
    /// <summary>
    /// L'accès au service des sons, enregistré au démarrage.
    /// Il peut rendre <see langword="null"/>, et le son alors ne joue pas
    /// </summary>
    private static Func<ILauncherCheck?>? soundService;

    /// <summary>
    /// La propriété attachée du son au survol (faux par défaut).
    /// Un contrôle qui la porte à vrai ne joue pas le son du clic
    /// </summary>
    public static readonly AttachedProperty<bool> SoundEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("SonAuSurvol", typeof(ControlFlags));

    /// <summary>
    /// Lit la propriété du son au survol d'un contrôle
    /// </summary>
    public static bool GetSoundEnabled(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(SoundEnabledProperty);
    }

    /// <summary>
    /// Fixe la propriété du son au survol d'un contrôle
    /// </summary>
    public static void SetSoundEnabled(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(SoundEnabledProperty, value);
    }

    /// <summary>
    /// Enregistre l'accès au service des sons. Au premier appel, il pose une fois pour
    /// tout le launcher les écoutes du survol et du clic des boutons et des menus
    /// </summary>
    /// <param name="sons">L'accès au service des sons</param>
    public static void Initialize(Func<ILauncherCheck?> sons)
    {
        ArgumentNullException.ThrowIfNull(sons);

        // Only the first call installs class handlers. Later calls just replace the accessor, so
        // handlers are never registered twice and always read the latest accessor through the
        // static field.
        var premier = soundService is null;
        soundService = sons;
        if (!premier)
        {
            return;
        }

        // Class handlers fire for every instance of the type, including controls created later, so
        // no control needs its own wiring.
        InputElement.PointerEnteredEvent.AddClassHandler<Button>(
            static (button, args) => OnPointerEntered(button, args));
        Button.ClickEvent.AddClassHandler<Button>(static (button, args) => OnClick(button, args));
        InputElement.PointerEnteredEvent.AddClassHandler<MenuItem>(
            static (item, args) => OnPointerEntered(item, args));
        MenuItem.ClickEvent.AddClassHandler<MenuItem>(static (item, args) => OnClick(item, args));
    }

    /// <summary>
    /// Si un contrôle peut jouer un son : activé, pas un bouton de répétition, pas dans
    /// une barre de défilement, et dans une fenêtre active
    /// </summary>
    public static bool IsSoundTarget(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        // The ScrollBar ancestor check also excludes ordinary buttons placed anywhere inside a
        // scroll bar.
        return control.IsEffectivelyEnabled
               && control is not RepeatButton
               && control.FindAncestorOfType<ScrollBar>() is null
               && IsInActiveWindow(control);
    }

    /// <summary>
    /// Si l'entrée du pointeur porte un horodatage, et non un horodatage nul
    /// </summary>
    /// <param name="args">L'évènement de l'entrée du pointeur</param>
    public static bool IsRealPointerEvent(PointerEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // An event with a zero timestamp is not treated as a real pointer movement, so no hover
        // sound plays for it.
        return args.Timestamp != 0;
    }

    /// <summary>
    /// Si le contrôle est dans une fenêtre active, en remontant au plus quatre hôtes de
    /// racines hébergées ; hors fenêtre, il est tenu pour actif
    /// </summary>
    private static bool IsInActiveWindow(Visual visual)
    {
        var topLevel = TopLevel.GetTopLevel(visual);
        // Popups and other hosted roots report their own top level, so the loop climbs to the
        // host's top level, at most four times. For example, an item in a popup opened from
        // another popup reaches the window in two steps.
        for (var depth = 0; depth < 4
                         && topLevel is IHostedVisualTreeRoot { Host: { } host }; depth++)
        {
            topLevel = TopLevel.GetTopLevel(host);
        }

        // Anything whose final top level is not a WindowBase, including a null result, counts as
        // active, so its sounds are not suppressed.
        return topLevel is not WindowBase window || window.IsActive;
    }

    /// <summary>
    /// Joue le son du survol d'un bouton ou d'un menu
    /// </summary>
    private static void OnPointerEntered(Control control, PointerEventArgs args)
    {
        if (IsRealPointerEvent(args) && IsSoundTarget(control))
        {
            soundService?.Invoke()?.Play(SonDuLauncher.Survol, control);
        }
    }

    /// <summary>
    /// Joue le son du clic d'un bouton ou d'un menu, quand le clic vient du contrôle même
    /// </summary>
    private static void OnClick(Control control, RoutedEventArgs args)
    {
        // Because the source must be the control itself, a click that bubbles up from a nested
        // button plays no second sound on its ancestor. Controls whose attached property is true
        // skip only the click sound, not the hover sound.
        if (ReferenceEquals(args.Source, control) && !GetSoundEnabled(control) && IsSoundTarget(control))
        {
            soundService?.Invoke()?.Play(SonDuLauncher.Clic, control);
        }
    }
}
