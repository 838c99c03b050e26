using App.Services.Floorplan;

namespace App.ViewModels;

/// <summary>What a store hand-over carries through its early exits: the draft it kept.</summary>
internal struct RestoreContext
{
    public Draft? kept;
}
