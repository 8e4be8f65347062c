using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RennoNo.Controls;
using RennoNo.ViewModels;
using Melvato.Shared.Nouvelles;

namespace RennoNo.Views.Rendara;

/// <summary>
/// Vue d'enrôlement TOTP : QR code ou secret à saisir à la main, saisie du code
/// à six chiffres, puis affichage des codes de secours à noter.
/// </summary>
public partial class TotpEnrollView : UserControl
{
    public TotpEnrollView()
    {
        InitializeComponent();
    }
}
