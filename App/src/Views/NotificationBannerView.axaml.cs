using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

/// <summary>
/// Inline notification banner. Shows a Material icon + message + optional action button.
/// </summary>
public partial class NotificationBannerView : UserControl
{
    public NotificationBannerView()
    {
        // Loads the paired XAML markup; without it the banner has no content.
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
