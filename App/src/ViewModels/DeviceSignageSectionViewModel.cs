using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// Drives <see cref="App.Views.DeviceSignageSection"/>; <see cref="Preview"/> holds the live
/// preview the screen reports.
/// </summary>
public partial class DeviceSignageSectionViewModel : ObservableObject
{
    public SignagePreviewViewModel Preview { get; } = new();
}

/// <summary>The log lines the screen's live preview has reported, oldest first.</summary>
public partial class SignagePreviewViewModel : ObservableObject
{
    public ObservableCollection<string> Logs { get; } = new();
}
