using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// Everything needed to create one device on a floorplan.
/// </summary>
public sealed record NewFloorplanDevice(
    /// <summary>
    /// Device object id on the server.
    /// </summary>
    string ObjectId,

    /// <summary>
    /// Owning organization.
    /// </summary>
    string OrganizationId,

    /// <summary>
    /// Store the floorplan belongs to.
    /// </summary>
    string StoreId,

    /// <summary>
    /// Device name.
    /// </summary>
    string Name,

    /// <summary>
    /// Catalog type of the device.
    /// </summary>
    FloorplanCatalogType Type);

/// <summary>
/// A device that was created on the server.
/// </summary>
public sealed record CreatedFloorplanDevice(
    /// <summary>
    /// Id of the device object on the server.
    /// </summary>
    string Id,

    /// <summary>
    /// Name the device was created under.
    /// </summary>
    string Name);

/// <summary>
/// Why creating a device failed mid-batch. <see cref="WhileLinking"/> tells whether the
/// device object had already been created when the failure occurred.
/// </summary>
public sealed record DeviceCreationFailure(
    /// <summary>
    /// Device that failed.
    /// </summary>
    NewFloorplanDevice Device,

    /// <summary>
    /// Error reported by the server.
    /// </summary>
    Exception Error,

    /// <summary>
    /// <c>true</c> when linking failed after the device object was already created.
    /// </summary>
    bool WhileLinking);

/// <summary>
/// Result of creating a batch of devices: those created and, when one failed, where it
/// stopped.
/// </summary>
public sealed record DeviceCreationOutcome(
    /// <summary>
    /// Devices created, in order.
    /// </summary>
    IReadOnlyList<CreatedFloorplanDevice> Created,

    /// <summary>
    /// The device that stopped the batch, or <c>null</c> when everything was created.
    /// </summary>
    DeviceCreationFailure? Failure);
