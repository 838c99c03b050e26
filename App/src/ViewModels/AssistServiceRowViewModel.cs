/*
 * Holds Icon, Label and Desc as bindable strings; each starts empty rather than null.
 */
namespace App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class AssistServiceRowViewModel : ObservableObject
{
    [ObservableProperty] private string _icon = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _desc = "";
}
