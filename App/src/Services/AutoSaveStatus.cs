/*
 * Holds the observable state of an auto-save indicator for binding. Setting State raises change
 * notifications for every derived flag and for Text, while Message only feeds Text in the Failed
 * state. Retry can only be assigned from within this assembly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Services;

public partial class AutoSaveStatus : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsSaved))]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(HasSomethingToSay))]
    [NotifyPropertyChangedFor(nameof(Text))]
    private AutoSaveState _state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    private string? _message;

    public bool IsBusy => State == AutoSaveState.Saving;
    public bool IsSaved => State == AutoSaveState.Saved;
    public bool HasError => State == AutoSaveState.Failed;
    public bool HasSomethingToSay => State != AutoSaveState.Idle;

    public IRelayCommand? Retry { get; internal set; }

    /// <summary>
    /// Pending and Saving show the same text; Idle shows nothing, just as HasSomethingToSay is
    /// false only for Idle.
    /// </summary>
    public string Text => State switch
    {
        AutoSaveState.Pending => "Saving…",
        AutoSaveState.Saving => "Saving…",
        AutoSaveState.Saved => "Saved",
        AutoSaveState.Failed => Message ?? "Not saved",
        _ => ""
    };
}
