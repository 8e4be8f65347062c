/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RennoNo.ViewModels;

namespace RennoNo.Views.Rendara;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
