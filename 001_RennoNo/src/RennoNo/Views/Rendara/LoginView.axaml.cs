/*
 * Positions the login view's two titled consoles from viewport metrics each time the control is
 * resized, setting their top margins, widths and the "Resserree" style class.
 */
using Avalonia;
using Avalonia.Controls;
using App.Effects;

namespace RennoNo.Views.Rendara;
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Layout is only applied from this handler, so it follows every new size the control
        // receives.
        SizeChanged += (_, e) => Poser(e.NewSize);
    }

    private void Poser(Size taille)
    {
        var mesures = LayoutMetrics.ForViewport(taille.Width, taille.Height);
        Classes.Set("Resserree", mesures.Resserree);
        // Each title sits AirDuTitre above the top of its console.
        TitreDesIdentifiants.Margin = new Thickness(
            0, mesures.HautDesIdentifiants - mesures.AirDuTitre, 0, 0);
        ConsoleDesIdentifiants.Margin = new Thickness(
            0, mesures.HautDesIdentifiants, 0, 0);
        ConsoleDesIdentifiants.Width = mesures.LargeurDeLaConsoleDesIdentifiants;
        TitreDuCode.Margin = new Thickness(
            0, mesures.HautDuCode - mesures.AirDuTitre, 0, 0);
        ConsoleDuCode.Margin = new Thickness(
            0, mesures.HautDuCode, 0, 0);
        ConsoleDuCode.Width = mesures.LargeurDeLaConsoleDuCode;
    }
}
