/*
 * Wraps the Data Manager endpoints for types, vocabulary, standard type sets and entries as thin
 * calls onto SendDataAsync, each given a URL that DataUrl builds from a relative path and the
 * organization id. List reads turn a null answer, or a null list inside it, into an empty list, so
 * an empty result and a refused call look alike unless LastDataError is checked. Deletes discard
 * the response and report success from LastDataError right after the call.
 */
using App.Models;

namespace App.Services;

// Data Manager API: every call is tenant-stamped by DataUrl and reports a refusal through
// LastDataError (null results), never by throwing.
public partial class ApiService
{
    /// <summary>
    /// A null response or a null Types list both come back as an empty list.
    /// </summary>
    public async Task<List<DataType>> GetDataTypesAsync(string orgId) =>
        (await SendDataAsync<DataTypeListResponse>(HttpMethod.Get, DataUrl("types", orgId)))?.Types ?? new List<DataType>();

    /// <summary>Creates or replaces the type under its TypeId.</summary>
    public Task<DataTypeSaveResponse?> SaveDataTypeAsync(string orgId, DataType type) =>
        SendDataAsync<DataTypeSaveResponse>(HttpMethod.Put, DataUrl("types/" + Uri.EscapeDataString(type.TypeId), orgId), type);

    /// <summary>
    /// Sends with object as the type because only success or refusal matters here.
    /// </summary>
    public async Task<bool> DeleteDataTypeAsync(string orgId, string typeId)
    {
        // The id is escaped so it stays one path segment: "a/b" is sent as "a%2Fb".
        await SendDataAsync<object>(HttpMethod.Delete, DataUrl("types/" + Uri.EscapeDataString(typeId), orgId));
        // True only when the call just made left no error recorded.
        return LastDataError == null;
    }

    /// <summary>GET /control/vocabulary.</summary>
    public Task<VocabularyResponse?> GetDataVocabularyAsync(string orgId) =>
        SendDataAsync<VocabularyResponse>(HttpMethod.Get, DataUrl("control/vocabulary", orgId));

    /// <summary>GET /control/types/sets.</summary>
    public async Task<List<StandardTypeSet>> GetStandardTypeSetsAsync(string orgId) =>
        (await SendDataAsync<StandardTypeSetsResponse>(HttpMethod.Get, DataUrl("control/types/sets", orgId)))?.Sets
        ?? new List<StandardTypeSet>();

    /// <summary>
    /// Posts an empty JSON object as the body.
    /// </summary>
    public Task<StandardTypeInstallResponse?> InstallStandardTypeSetAsync(string orgId, string setId) =>
        SendDataAsync<StandardTypeInstallResponse>(HttpMethod.Post,
            DataUrl($"control/types/sets/{Uri.EscapeDataString(setId)}/install", orgId), new { });

    /// <summary>Entries, optionally of one type and matching a search text.</summary>
    public async Task<List<DataObject>> GetDataObjectsAsync(string orgId, string? typeId, string? query) =>
        (await SendDataAsync<DataObjectListResponse>(HttpMethod.Get, DataUrl("objects", orgId, ("type", typeId), ("q", query))))?.Objects
        ?? new List<DataObject>();

    /// <summary>One entry with its parent, children and related entries.</summary>
    public Task<DataObjectDetail?> GetDataObjectAsync(string orgId, string objectId) =>
        SendDataAsync<DataObjectDetail>(HttpMethod.Get, DataUrl("objects/" + Uri.EscapeDataString(objectId), orgId));

    /// <summary>
    /// The body is an untyped object, so the caller decides its JSON shape.
    /// </summary>
    public Task<DataObject?> CreateDataObjectAsync(string orgId, object body) =>
        SendDataAsync<DataObject>(HttpMethod.Post, DataUrl("objects", orgId), body);

    /// <summary>
    /// Replaces the entry at the escaped id with the caller's body.
    /// </summary>
    public Task<DataObject?> UpdateDataObjectAsync(string orgId, string objectId, object body) =>
        SendDataAsync<DataObject>(HttpMethod.Put, DataUrl("objects/" + Uri.EscapeDataString(objectId), orgId), body);

    /// <summary>
    /// Reports success like DeleteDataTypeAsync: true only when LastDataError is null after the
    /// call.
    /// </summary>
    public async Task<bool> DeleteDataObjectAsync(string orgId, string objectId)
    {
        // Uses the same id escaping as the other single-entry calls.
        await SendDataAsync<object>(HttpMethod.Delete, DataUrl("objects/" + Uri.EscapeDataString(objectId), orgId));
        return LastDataError == null;
    }
}
