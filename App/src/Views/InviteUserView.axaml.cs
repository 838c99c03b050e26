using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

/// <summary>
/// Compiled bindings expect an InviteUserViewModel DataContext, which is set elsewhere.
/// </summary>
public partial class InviteUserView : UserControl
{
    public InviteUserView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
