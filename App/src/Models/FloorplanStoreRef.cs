namespace App.Models;

/// <summary>The store a floor plan editor works in.</summary>
public sealed record FloorplanStoreRef(string OrganizationId, string StoreId, string StoreName)
{
    public static FloorplanStoreRef From(StoreLayoutDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new FloorplanStoreRef(document.OrganizationId, document.StoreId, document.StoreName);
    }
}
