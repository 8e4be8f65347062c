/*
 * Avalonia user control whose constructor builds its layout from the markup file.
 */
using Avalonia.Controls;

namespace RennoNo.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
