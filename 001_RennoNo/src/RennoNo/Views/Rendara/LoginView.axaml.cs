using Avalonia;
using Avalonia.Controls;
using App.Effects;

namespace RennoNo.Views.Rendara;
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => Poser(e.NewSize);
    }

    private void Poser(Size taille)
    {
        var d = LayoutMetrics.ForViewport(taille.Width, taille.Height);
        Classes.Set("Resserree", d.Resserree);
        TitreDesIdentifiants.Margin = new Thickness(
            0, d.HautDesIdentifiants - d.AirDuTitre, 0, 0);
        ConsoleDesIdentifiants.Margin = new Thickness(
            0, d.HautDesIdentifiants, 0, 0);
        ConsoleDesIdentifiants.Width = d.LargeurDeLaConsoleDesIdentifiants;
        TitreDuCode.Margin = new Thickness(
            0, d.HautDuCode - d.AirDuTitre, 0, 0);
        ConsoleDuCode.Margin = new Thickness(
            0, d.HautDuCode, 0, 0);
        ConsoleDuCode.Width = d.LargeurDeLaConsoleDuCode;
    }
}
