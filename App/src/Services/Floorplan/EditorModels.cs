using System.Collections.Generic;

namespace App.Services.Floorplan;

/// <summary>One glTF asset in the floorplan catalogue.</summary>
public sealed record FloorplanAsset(
    string Id,
    string Node,
    string Name,
    string Category,
    string Color,
    byte[] Glb,
    FloorplanBox? Box,
    double Elevation,
    IReadOnlyList<string> Aliases,
    bool Hidden = false,
    // Where the size came from — one of SizeBases, or null when undeclared.
    string? SizeBasis = null,
    // How the placement ghost is drawn — one of Shapes; defaults to the box.
    string Shape = "box",
    // The opening the asset makes in a wall; null for none.
    FloorplanOpening? Opening = null)
{
    /// <summary>The values a size basis may take.</summary>
    public static readonly IReadOnlyList<string> SizeBases =
        new[] { DatasheetBasis, WebBasis, EstimateBasis, DefaultBasis, RefusedBasis };

    /// <summary>The shapes a placement ghost may take.</summary>
    public static readonly IReadOnlyList<string> Shapes = new[] { BoxShape, SafeShape };

    /// <summary>The box-ghost shape.</summary>
    public const string BoxShape = "box";
    /// <summary>The ghost shape a safe asset opts into.</summary>
    public const string SafeShape = "safe";
    /// <summary>Read from a datasheet.</summary>
    public const string DatasheetBasis = "datasheet";
    /// <summary>Found by a web search.</summary>
    public const string WebBasis = "web";
    /// <summary>An estimate.</summary>
    public const string EstimateBasis = "estimate";
    /// <summary>A generic placeholder.</summary>
    public const string DefaultBasis = "default";
    /// <summary>A refused derivation.</summary>
    public const string RefusedBasis = "refused";
}

/// <summary>An asset that failed to register, with the error message.</summary>
public sealed record RejectedAsset(string Id, string Error);

/// <summary>
/// The outcome of registering a batch of assets: how many succeeded, which failed and why, and how
/// many are still pending. Pending is 0 unless the caller sets it. Record equality compares
/// Rejected by reference, so two reports listing the same rejections in different lists are not
/// equal.
/// </summary>
public sealed record RegisterReport(int Registered, IReadOnlyList<RejectedAsset> Rejected, int Pending = 0);

/// <summary>An object type in the catalogue: its name and the asset it renders as.</summary>
public sealed record FloorplanDevice(string Id, string Name, string Asset);

/// <summary>
/// A device type that failed to register, with the error message; the device counterpart of
/// RejectedAsset.
/// </summary>
public sealed record RejectedDevice(string Id, string Error);

/// <summary>
/// The outcome of registering device types; unlike RegisterReport it has no pending count.
/// </summary>
public sealed record DeviceRegisterReport(int Registered, IReadOnlyList<RejectedDevice> Rejected);

/// <summary>An object in the loaded venue whose device resolves to nothing in the catalogue.</summary>
public sealed record UnlinkedObject(string ObjectId, string Asset, string AssetName);
