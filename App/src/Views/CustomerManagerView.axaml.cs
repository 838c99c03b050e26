/*
 * Turns taps on customer, card and contract list items into commands on the view model. Each
 * handler takes the tapped control's bound item and this view's view model, and runs the matching
 * open command only when both have the expected types. Any other tap does nothing.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using App.Models;
using App.ViewModels;

namespace App.Views;

public partial class CustomerManagerView : UserControl
{
    public CustomerManagerView()
    {
        // Loads the paired XAML markup that builds this control.
        InitializeComponent();
    }

    /// <summary>
    /// The sender's DataContext is the tapped row's item, while this view's DataContext is the view
    /// model.
    /// </summary>
    private void OnCustomerItemTapped(object sender, TappedEventArgs e)
    {
        // Get the customer data from the tapped item
        if (sender is Control control && control.DataContext is CustomerDto customer)
        {
            if (DataContext is CustomerManagerViewModel viewModel)
            {
                viewModel.OpenCustomerCommand.Execute(customer);
            }
        }
    }

    private void OnCardItemTapped(object sender, TappedEventArgs e)
    {
        // Get the card data from the tapped item
        if (sender is Control control && control.DataContext is CardDto card)
        {
            if (DataContext is CustomerManagerViewModel viewModel)
            {
                // The tapped card is passed to the command as its parameter.
                viewModel.OpenCardCommand.Execute(card);
            }
        }
    }

    private void OnContractItemTapped(object sender, TappedEventArgs e)
    {
        // Get the contract data from the tapped item
        if (sender is Control control && control.DataContext is ContractDto contract)
        {
            if (DataContext is CustomerManagerViewModel viewModel)
            {
                // The tapped contract is passed to the command as its parameter.
                viewModel.OpenContractCommand.Execute(contract);
            }
        }
    }
}
