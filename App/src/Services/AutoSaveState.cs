namespace App.Services;

/// <summary>Where an editor's auto-save stands; Idle is the default.</summary>
public enum AutoSaveState
{
    Idle,
    Pending,
    Saving,
    Saved,
    Failed
}

/// <summary>When a surface's change is committed: after the debounce pause, or at once.</summary>
public enum AutoSaveTrigger
{
    Debounced,
    Immediate
}
