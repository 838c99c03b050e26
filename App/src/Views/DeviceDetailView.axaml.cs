/*
 * Forwards taps in the device detail view to commands on its DeviceDetailViewModel, doing nothing
 * when the view's DataContext is some other type.
 */
using Avalonia.Controls;
using Avalonia.Input;
using App.Models;
using App.ViewModels;

namespace App.Views
{
    public partial class DeviceDetailView : UserControl
    {
        public DeviceDetailView()
        {
            InitializeComponent();
        }

        private void LinkedDevice_Tapped(object? sender, TappedEventArgs e)
        {
            // Each linked-device item carries its DeviceLinkRecord as DataContext, and that record
            // becomes the command parameter.
            if (sender is Control { DataContext: DeviceLinkRecord link } && DataContext is DeviceDetailViewModel vm)
            {
                vm.OpenLinkedDeviceCommand.Execute(link);
            }
        }

        /// <summary>
        /// Tapping the scrim behind the delete confirmation dismisses it as a cancel.
        /// </summary>
        private void DeleteScrim_Tapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is DeviceDetailViewModel vm)
            {
                vm.CancelDeleteCommand.Execute(null);
            }
        }
    }
}
