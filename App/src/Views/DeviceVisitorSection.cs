/*
 * Avalonia control that asks a device-detail view model to load visitation data whenever its data
 * context changes or it joins the visual tree.
 */
using global::Avalonia.Controls;
using global::Avalonia.Markup.Xaml;


namespace App.Views;

public partial class DeviceVisitorSection : UserControl
{
    public DeviceVisitorSection()
    {
        InitializeComponent();
        // Either event may come first, so both trigger the load; contexts of other types are
        // ignored.
        DataContextChanged += (_, _) => TriggerLazyLoad();
        AttachedToVisualTree += (_, _) => TriggerLazyLoad();
    }

    private void TriggerLazyLoad()
    {
        (DataContext as ViewModels.DeviceDetailViewModel)?.EnsureVisitationLoaded();
    }
}
