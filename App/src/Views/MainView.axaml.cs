/*
 * Avalonia view code-behind that passes each new width to the shared navigation service and closes
 * the drawer or NFC panel when its scrim is tapped.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Services;
using App.ViewModels;


namespace App.Views;


public partial class MainView : UserControl
{
  public MainView () => InitializeComponent ();


  protected override void OnSizeChanged (SizeChangedEventArgs e) {
    base.OnSizeChanged (e);
    NavigationService.Instance.UpdateDisplayMode (e.NewSize.Width);
  }


  private void OnScrimTapped (object? sender, RoutedEventArgs e) {
    NavigationService.Instance.IsDrawerOpen = false;
  }


  private void OnNfcScrimTapped (object? sender, RoutedEventArgs e) {
    // Does nothing while DataContext is unset or is not a MainViewModel.
    if (DataContext is MainViewModel vm)
      vm.Nfc.CloseCommand.Execute (null);
  }
}
