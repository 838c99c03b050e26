/*
 * Holds one offer row as bindable strings; it repeats the highlight row's fields and adds Dept,
 * Place, BestBefore and Discount.
 */
namespace App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class OfferRowViewModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _desc = "";
    [ObservableProperty] private string _price = "";
    [ObservableProperty] private string _oldPrice = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _emoji = "";
    [ObservableProperty] private string _badge = "";
    [ObservableProperty] private string _dept = "";
    [ObservableProperty] private string _place = "";
    [ObservableProperty] private string _bestBefore = "";
    /// <summary>
    /// Discount is text too, so nothing here derives it from Price and OldPrice.
    /// </summary>
    [ObservableProperty] private string _discount = "";
}
