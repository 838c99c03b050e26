/*
 * Holds one coupon row as bindable strings; the toolkit generator turns each underscored field
 * into a public property, such as CouponId, that raises PropertyChanged.
 */
namespace App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class CouponRowViewModel : ObservableObject
{
    [ObservableProperty] private string _couponId = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _desc = "";
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _validTo = "";
    [ObservableProperty] private string _emoji = "";
}
