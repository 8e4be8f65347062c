/*
 * Login control code-behind that loads its markup, then sets the password field's mask character.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using RennoNo.Controls;
using RennoNo.Converters;
using RennoNo.Effets;

namespace RennoNo.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // char.Parse throws FormatException unless the cached string has exactly one character.
        PasswordInput.PasswordChar = char.Parse(global::Resources.StringTable.CachedString114());
    }
}
