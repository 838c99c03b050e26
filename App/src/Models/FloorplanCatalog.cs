using System.Collections.Generic;
using System.Text.Json;

namespace App.Models
{
    /// <summary>
    /// One catalog entry: a device type the floorplan can place, with its display metadata
    /// and, when the catalog carries one, a ready floorplan entry object.
    /// </summary>
    public sealed record FloorplanCatalogEntry(
        string DeviceType,
        string Name,
        string Vendor,
        string Category,
        string ImageUrl,
        JsonElement? Floorplan,
        string ProductLine = null,
        string Model = null,
        bool ConnectOnCreate = true);

    /// <summary>
    /// The floorplan-visible slice of a catalog read, with the number of documents skipped.
    /// </summary>
    public sealed record FloorplanCatalogRead(
        IReadOnlyList<FloorplanCatalogEntry> Entries,
        int SkippedDocuments);
}
