using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>A checkable product row for the claim/product form.</summary>
public partial class SelectableProduct : ObservableObject
{
    /// <summary><c>productLine</c> for the add endpoint, or <c>key</c> for claim/list.</summary>
    public string Key { get; init; } = "";

    /// <summary>Label shown in the checkbox.</summary>
    public string Display { get; init; } = "";

    /// <summary>
    /// The generated IsSelected notifies on change, keeping a bound checkbox and its readers in
    /// step.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
