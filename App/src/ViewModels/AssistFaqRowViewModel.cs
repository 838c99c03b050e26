/*
 * Holds one question-and-answer pair as bindable text raising change notifications.
 */
namespace App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class AssistFaqRowViewModel : ObservableObject
{
    [ObservableProperty] private string _question = "";
    [ObservableProperty] private string _answer = "";
}
