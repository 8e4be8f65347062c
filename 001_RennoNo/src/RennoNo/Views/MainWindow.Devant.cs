// MainWindow as the front window (Localization.IFrontWindow): the window a second start of the
// launcher brings back in front of the player (AppShutdownService).
using Localization;

namespace RennoNo.Views;

public partial class MainWindow : IFrontWindow
{
    /// <summary>Vrai quand la fenêtre est devant le joueur.</summary>
    public bool EstDevant => IsActive;

    /// <summary>Rend à la fenêtre réduite sa taille, puis la met devant.</summary>
    public void Raise()
    {
        if (WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            WindowState = Avalonia.Controls.WindowState.Normal;
        }
        BringToFront();
    }

    public void BringToFront() => Activate();

    public void Lower() => WindowState = Avalonia.Controls.WindowState.Minimized;

    public bool CanLower() => WindowState != Avalonia.Controls.WindowState.Minimized;
}
