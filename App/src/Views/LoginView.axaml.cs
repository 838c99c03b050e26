/*
 * Code-behind for a login user control; it only loads its markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
