using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// One item per concierge menu root: the page it opens, its label,
/// description and icon.
/// </summary>
public partial class MenuEntryRowViewModel : ObservableObject
{
    /// <summary>
    /// New rows start with the literal "(none)" as their icon key, not an empty string.
    /// </summary>
    [ObservableProperty]
    private ConciergePage _selectedPage;
    /// <summary>
    /// Labels and descriptions start empty rather than null, so bindings and edits never meet null.
    /// </summary>
    [ObservableProperty] private string _labelNb = "";
    [ObservableProperty] private string _descriptionNb = "";
    [ObservableProperty] private string _iconKey = "(none)";
}

/// <summary>
/// One drill-through step, reduced to the text the editor shows.
/// </summary>
public partial class WayStepRowViewModel : ObservableObject
{
    [ObservableProperty] private string _textNb = "";
}
