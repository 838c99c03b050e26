namespace App.Services.Floorplan;

/// <summary>Where a bridge to an embedded editor page stands.</summary>
public enum BridgeStatus
{
    NotAttached,
    Connecting,
    Ready,
    Unresponsive,
    Unavailable,
    PendingChanges
}

/// <summary>Why a bridge became <see cref="BridgeStatus.Unavailable"/>.</summary>
public enum BridgeUnavailableReason
{
    None,
    ProtocolMismatch,
    NoResultChannel,
    StartTimeout
}

/// <summary>Why a bridge command failed; None for success.</summary>
public enum BridgeFailure
{
    None,
    NoRunner,
    NotReady,
    Detached,
    Cancelled,
    TimedOut,
    NoResultChannel,
    TooLarge,
    Malformed,
    Page,
    Faulted
}
