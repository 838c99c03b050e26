using System;
using System.Collections.Generic;
using System.Linq;
using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// A device type that was not loaded, with the reason.
/// </summary>
public sealed record FloorplanRejection(string DeviceType, string Reason);

/// <summary>
/// The device catalog for the floorplan: the loaded assets, the <see cref="Rejected"/> device
/// types with their reasons, and the number of <see cref="SkippedDocuments"/>.
/// </summary>
public sealed record FloorplanCatalogResult(
    IReadOnlyList<FloorplanAsset> Assets,
    IReadOnlyList<FloorplanRejection> Rejected,
    int SkippedDocuments = 0)
{
    /// <summary>Shared empty default for <see cref="Types"/>.</summary>
    private static readonly IReadOnlyDictionary<string, FloorplanCatalogType> NoTypes =
        new Dictionary<string, FloorplanCatalogType>(0, StringComparer.Ordinal);

    /// <summary>Device types that cannot be placed, with the reason.</summary>
    public IReadOnlyList<FloorplanRejection> Unplaceable { get; init; } = [];

    /// <summary>Catalog device types by id.</summary>
    public IReadOnlyDictionary<string, FloorplanCatalogType> Types { get; init; } = NoTypes;

    /// <summary>The number of assets that are not hidden.</summary>
    public int VisibleCount => Assets.Count(a => !a.Hidden);
}
