/*
 * Avalonia user control that builds its view from paired markup.
 */
using Avalonia.Controls;

namespace RennoNo.Views.Rendara;

public partial class ForgotPasswordView : UserControl
{
    public ForgotPasswordView()
    {
        // Loads the markup layout; without this call the view shows nothing.
        InitializeComponent();
    }
}
