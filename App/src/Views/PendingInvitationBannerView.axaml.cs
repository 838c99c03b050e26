using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

/// <summary>
/// Banner above the page for the first pending organization invitation, with accept and decline.
/// Binds to a <see cref="App.ViewModels.PendingInvitationsViewModel"/>.
/// </summary>
public partial class PendingInvitationBannerView : UserControl
{
    public PendingInvitationBannerView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
