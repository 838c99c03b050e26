/*
 * Avalonia control code-behind that forwards a tapped shift item to the view model's select-shift
 * command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using App.Models;
using App.ViewModels;

namespace App.Views;

public partial class UserManagementView : UserControl {
    public UserManagementView() {
        InitializeComponent();
    }

    private void OnShiftItemTapped(object? sender, TappedEventArgs e) {
        // Taps are ignored unless both data contexts have the expected types.
        if (sender is Control { DataContext: ShiftRecord shift } &&
            DataContext is UserManagementViewModel vm) {
            vm.SelectShiftCommand.Execute(shift);
        }
    }
}
