using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

/// <summary>
/// Reusable inline status cluster for auto-save flows – spinner → saved → failure + retry.
/// Binds to an <see cref="App.Services.AutoSaveStatus"/>: <c>HasSomethingToSay</c>, <c>IsBusy</c>, <c>IsSaved</c>,
/// <c>HasError</c>, <c>Text</c> and a <c>Retry</c> command. The Retry button is shown
/// only when saving failed.
/// </summary>
public partial class AutoSaveStatusView : UserControl
{
    public AutoSaveStatusView()
    {
        // Must run first: the AXAML content, including every status binding, exists only after
        // this load.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
