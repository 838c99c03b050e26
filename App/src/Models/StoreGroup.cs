/*
 * Records describing a store group and the links that tie individual stores to a group.
 */
namespace App.Models
{
    public record StoreGroup(
        string Id,
        string OrganizationId,
        string Name,
        string Code,
        string Region,
        string Manager
    );

    /// <summary>
    /// Each instance links one store to one group within an organization.
    /// </summary>
    public record StoreGroupStoreEdge(
        string Id,
        string OrganizationId,
        string StoreGroupId,
        string StoreId,
        string StoreName
    );
}
