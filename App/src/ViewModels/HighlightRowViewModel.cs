/*
 * Holds one highlight row's texts, including Price and OldPrice, as bindable strings that start
 * empty.
 */
namespace App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class HighlightRowViewModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _desc = "";
    /// <summary>
    /// Prices are plain text, so this class does no numeric formatting or comparison.
    /// </summary>
    [ObservableProperty] private string _price = "";
    [ObservableProperty] private string _oldPrice = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _emoji = "";
    [ObservableProperty] private string _badge = "";
}
