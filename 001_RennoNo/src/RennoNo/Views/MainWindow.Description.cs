using Avalonia.Controls;
using Avalonia.Input;
using RennoNo.Controls;
using RennoNo.Effets;
using RennoNo.Localization;

namespace RennoNo.Views;

/// <summary>
/// Fenêtre principale du lanceur, le cockpit Melvato.
/// </summary>
public partial class MainWindow : Window
{
}
