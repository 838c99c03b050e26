using App.Services.Embedded;

namespace App.Services.Floorplan;

/// <summary>
/// The floor plan editor page as the editor view-model drives it: attach a script runner, wait
/// for the handshake, then issue commands. Every command returns a labelled result.
/// </summary>
public interface IFloorplanEditorBridge
{
    BridgeStatus Status { get; }
    BridgeUnavailableReason UnavailableReason { get; }
    string? UnavailableDetail { get; }

    /// <summary>The last state polled from the page.</summary>
    EditorSnapshot? LastSnapshot { get; }

    /// <summary>The last draft pulled from the page.</summary>
    Draft? LastDraft { get; }

    event EventHandler? StatusChanged;
    event EventHandler<EditorSnapshot>? SnapshotChanged;

    void Attach(IEmbeddedScriptRunner runner);
    void Detach();

    /// <summary>Completes once the current attach is Ready, Unavailable or detached.</summary>
    Task<BridgeStatus> WhenSettledAsync();

    Task<BridgeResult> ConfigureAsync(IReadOnlyDictionary<string, object?> theme,
        IReadOnlyDictionary<string, string> strings, string? lang, CancellationToken ct = default);

    Task<BridgeResult<RegisterReport>> RegisterAssetsAsync(
        IReadOnlyList<FloorplanAsset> assets, CancellationToken ct = default);

    Task<BridgeResult<DeviceRegisterReport>> RegisterDevicesAsync(
        IReadOnlyList<FloorplanDevice> devices, bool canCreate, CancellationToken ct = default);

    Task<BridgeResult<DevicePlan>> GetDevicePlanAsync(CancellationToken ct = default);

    Task<BridgeResult<LinkReport>> LinkDevicesAsync(
        IReadOnlyList<DeviceLink> links, CancellationToken ct = default);

    Task<BridgeResult<int>> NewLayoutAsync(CancellationToken ct = default);

    Task<BridgeResult<LoadReport>> LoadLayoutFromGlbAsync(
        string glbBase64, string? draftJson = null, CancellationToken ct = default);

    Task<BridgeResult<LoadReport>> RestoreDraftOverNewLayoutAsync(
        string draftJson, CancellationToken ct = default);

    Task<BridgeResult<EditorSnapshot>> GetStateAsync(CancellationToken ct = default);

    /// <summary>One state poll; raises <see cref="SnapshotChanged"/> when the state moved.</summary>
    Task<BridgeResult<EditorSnapshot>> PollAsync(CancellationToken ct = default);

    Task<BridgeResult<Draft>> GetDraftAsync(CancellationToken ct = default, bool pin = false);

    /// <summary>Tells the page which revision was saved; the answer is whether it is still dirty.</summary>
    Task<BridgeResult<bool>> MarkSavedAsync(int rev, CancellationToken ct = default);

    Task<BridgeResult<ExportedLayout>> ExportAsync(
        string name, CancellationToken ct = default, bool requireRoomZones = false);

    Task<BridgeResult<StoreLoadReport>> LoadStoreAsync(StoreLoad load, CancellationToken ct = default);

    Task<BridgeResult<bool>> MarkStorePlanSavedAsync(int rev, CancellationToken ct = default);

    Task<BridgeResult<int>> RegisterZonesAsync(
        IReadOnlyList<FloorplanZone> zones, bool canCreate, bool ready = true,
        CancellationToken ct = default);

    Task<BridgeResult<RoomZonePlan>> GetRoomZonePlanAsync(CancellationToken ct = default);

    Task<BridgeResult<RoomZoneLinkReport>> LinkRoomZonesAsync(
        IReadOnlyList<RoomZoneLink> links, CancellationToken ct = default);
}

/// <summary>The product design preview page (the editor page in design mode).</summary>
public interface IProductDesignBridge
{
    BridgeStatus Status { get; }
    BridgeUnavailableReason UnavailableReason { get; }
    string? UnavailableDetail { get; }

    event EventHandler? StatusChanged;

    void Attach(IEmbeddedScriptRunner runner);
    void Detach();
    Task<BridgeStatus> WhenSettledAsync();

    Task<BridgeResult> ConfigureAsync(IReadOnlyDictionary<string, object> theme,
        IReadOnlyDictionary<string, string> strings, string? lang, CancellationToken ct = default);

    Task<BridgeResult> SetModeAsync(string mode, CancellationToken ct = default);

    /// <summary>Shows one design; <paramref name="fit"/> frames the camera on it.</summary>
    Task<BridgeResult> ShowDesignAsync(FloorplanAsset entry, bool fit = false, CancellationToken ct = default);

    Task<BridgeResult<DesignState>> GetDesignStateAsync(CancellationToken ct = default);
}
