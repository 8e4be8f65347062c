/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RennoNo.ViewModels;

namespace RennoNo.Views.Rendara;

public partial class EcranDuSupportView : UserControl
{
    /// <summary>
    /// Named XAML controls are usable only after InitializeComponent runs.
    /// </summary>
    public EcranDuSupportView() => InitializeComponent();
}
