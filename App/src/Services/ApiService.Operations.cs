/*
 * Wraps several platform REST back ends (device management, generic data, organization tickets,
 * access control, customers and visitation) in typed async methods. Nearly every method reads the
 * current organization id from GetOrganizationId, builds a URL against one of the base addresses,
 * and hands an anonymous or typed body to a shared helper such as GetAsync, GetOrDefaultAsync,
 * PostAsync, PutAsync, DeleteAsync, SendAndReadAsync or QueryGenericDataAsync. Alarm, task and
 * access-control records live in generic-data containers. They are written through an envelope
 * naming database, container and partition key (the organization id), and they are read back with
 * SQL-like query text. Upload, save and revoke calls drive _httpClient directly, so each calls
 * SetAuthHeaderAsync before sending and EnsureSuccessStatusCode after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using Microsoft.Identity.Client;

namespace App.Services;

public partial class ApiService : IAccountDeletionService
{
    // ─── Platform: Virtual Device Resolution ──────────────

    public Task<VirtualDeviceResolution?> ResolveVirtualDeviceAsync(string virtualId)
    {
        // Uri.EscapeDataString keeps the id inside one path segment, so "a/b" becomes "a%2Fb". The
        // route is the public one, with no organization in the path.
        var url = $"{DevicesApiBase}/api/public/virtual-devices/{Uri.EscapeDataString(virtualId)}";
        return GetOrDefaultAsync<VirtualDeviceResolution>(url);
    }

    // ───────────────────────────────────────────────────────
    // Device History — Device Management API
    // ───────────────────────────────────────────────────────

    public Task<List<DeviceHistoryEntry>?> GetDeviceHistoryAsync(string deviceId)
    {
        // Same route as AppendDeviceHistoryAsync: GET reads the entries and POST appends one.
        string orgId = GetOrganizationId();
        string url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}/history";
        return GetAsync<List<DeviceHistoryEntry>>(url);
    }

    /// <summary>Append a history entry to a device.</summary>
    public Task<DeviceHistoryEntry?> AppendDeviceHistoryAsync(
        string deviceId,
        string type,
        string description,
        DateTimeOffset? date = null,
        List<string>? affectedModules = null)
    {
        string orgId = GetOrganizationId();
        string url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}/history";
        // The anonymous property names are the JSON keys sent to the history endpoint. date and
        // affectedModules are passed through as given, so when they are left at their defaults
        // they are null in the body.
        var body = new { type, description, date, affectedModules };
        return SendAndReadAsync<DeviceHistoryEntry>(HttpMethod.Post, url, body);
    }

    // ───────────────────────────────────────────────────────
    // Alarm Items — Generic Device Data API
    // ───────────────────────────────────────────────────────

    public async Task<List<Alarm>?> GetAlarmItemsAsync(bool activeOnly = false)
    {
        string orgId = GetOrganizationId();
        // activeOnly matches the exact status 'Active', which is the value CreateAlarmAsync writes
        // when an alarm has no status. The organization id is embedded inside quotes in the query
        // text.
        string filter = activeOnly
            ? $"c.organizationId = '{orgId}' AND c.status = 'Active'"
            : $"c.organizationId = '{orgId}'";

        // Sorting on the store's _ts field puts the most recently written documents first.
        return await QueryGenericDataAsync<Alarm>("AlarmsDB", "Alarms",
            $"SELECT * FROM c WHERE {filter} ORDER BY c._ts DESC");
    }

    public async Task<Alarm> CreateAlarmAsync(Alarm alarm)
    {
        string orgId = GetOrganizationId();
        // The "O" format gives an ISO 8601 round-trip string in UTC. The same value fills
        // createdAt and, when the caller left Timestamp null, timestamp, so the two match.
        var now = DateTime.UtcNow.ToString("O");

        // The outer envelope tells the generic-data endpoint where the document goes. Its
        // partition key is the organization id, and the update and delete URLs put that same value
        // in their partition segment. organizationId and tenantId both carry orgId. Nullable text
        // fields fall back to "" instead of null, and the document id is taken from alarm.Id, so
        // the caller must set it.
        var doc = new
        {
            databaseId = "AlarmsDB",
            containerId = "Alarms",
            partitionKeyValue = orgId,
            document = new
            {
                id = alarm.Id,
                organizationId = orgId,
                tenantId = orgId,
                name = alarm.Name,
                message = alarm.Message,
                priority = alarm.Priority,
                status = alarm.Status ?? "Active",
                timestamp = alarm.Timestamp ?? now,
                errorCode = alarm.ErrorCode ?? "",
                createdAt = now,
                storeId = alarm.StoreId ?? "",
                zoneId = alarm.ZoneId ?? "",
                deviceId = alarm.DeviceId ?? ""
            }
        };

        // The POST goes to the collection root because the envelope, not the URL, selects the
        // database and container.
        string url = $"{GenericDataApiBase}/api/generic-data";
        return await PostAsync<Alarm>(url, doc);
    }

    public async Task UpdateAlarmAsync(Alarm alarm)
    {
        // The session organization is used first, then the alarm's own OrganizationId, and finally
        // an empty string.
        string orgId = GetOrganizationId()
            ?? alarm.OrganizationId
            ?? "";

        // The path is database/container/partition/id. The partition here must equal the one used
        // at creation, or the PUT addresses a different document.
        string url = $"{GenericDataApiBase}/api/generic-data/AlarmsDB/Alarms/{orgId}/{alarm.Id}";

        // The document is sent bare, without the envelope, because the URL already locates it. It
        // is rebuilt whole from the alarm. Fields the caller leaves null go out as "", except
        // status and timestamp, which pass through as null. createdAt is taken from the alarm
        // rather than restamped.
        var doc = new
        {
            id = alarm.Id,
            organizationId = orgId,
            tenantId = orgId,
            name = alarm.Name,
            message = alarm.Message,
            priority = alarm.Priority,
            status = alarm.Status,
            timestamp = alarm.Timestamp,
            errorCode = alarm.ErrorCode ?? "",
            resolvedBy = alarm.ResolvedBy ?? "",
            resolvedByName = alarm.ResolvedByName ?? "",
            resolvedAt = alarm.ResolvedAt ?? "",
            createdAt = alarm.CreatedAt ?? "",
            storeId = alarm.StoreId ?? "",
            zoneId = alarm.ZoneId ?? "",
            deviceId = alarm.DeviceId ?? ""
        };

        await PutAsync(url, doc);
    }

    public async Task<bool> DeleteAlarmAsync(string alarmId)
    {
        string orgId = GetOrganizationId();
        // The URL has the same database/container/partition/id shape as UpdateAlarmAsync. The bool
        // from DeleteAsync is returned unchanged.
        string url = $"{GenericDataApiBase}/api/generic-data/AlarmsDB/Alarms/{orgId}/{alarmId}";
        return await DeleteAsync(url);
    }

    // ───────────────────────────────────────────────────────
    // Task Items — Generic Device Data API
    // ───────────────────────────────────────────────────────

    public async Task<List<TaskItem>?> GetTaskItemsAsync()
    {
        string orgId = GetOrganizationId();
        // No status filter is applied, and the newest written tasks come first.
        return await QueryGenericDataAsync<TaskItem>("TasksDB", "Tasks",
            $"SELECT * FROM c WHERE c.organizationId = '{orgId}' ORDER BY c._ts DESC");
    }

    public async Task<TaskItem> CreateTaskItemAsync(TaskItem task)
    {
        string orgId = GetOrganizationId();
        // CurrentUser may be null. In that case every user id and name below becomes "".
        var user = AuthService.Instance.CurrentUser;
        var now = DateTime.UtcNow.ToString("O");
        // A blank or whitespace status becomes "new", so "  " is stored as "new". The resolved
        // value is used both in the document and in the generated first event.
        string status = string.IsNullOrWhiteSpace(task.Status) ? "new" : task.Status;

        // A non-null Events list with at least one item is copied field by field. A null Count
        // makes the comparison false, so both a null and an empty list fall through to a single
        // creation event. That event goes from no status to the resolved status, is made by the
        // current user, and is assigned to task.AssignedTo.
        var events = task.Events?.Count > 0
            ? task.Events.Select(e => new {
                timestamp = e.Timestamp,
                fromStatus = e.FromStatus,
                toStatus = e.ToStatus,
                userId = e.UserId,
                userName = e.UserName,
                assignedFrom = e.AssignedFrom,
                assignedFromName = e.AssignedFromName,
                assignedToEmail = e.AssignedToEmail,
                assignedToName = e.AssignedToName
            }).ToArray()
            : new[]
            {
                new {
                    // The (string?)null casts give these members a type. Both branches then list
                    // the same names in the same order with the same types, so they form one
                    // anonymous type, which the conditional needs in order to compile.
                    timestamp = now,
                    fromStatus = (string?)null,
                    toStatus = status,
                    userId = user?.UserId ?? "",
                    userName = user?.FriendlyName ?? "",
                    assignedFrom = (string?)null,
                    assignedFromName = (string?)null,
                    assignedToEmail = task.AssignedTo,
                    assignedToName = task.AssignedToName
                }
            };

        // At creation the current user is both createdBy and updatedBy, and createdAt equals
        // updatedAt.
        var doc = new
        {
            databaseId = "TasksDB",
            containerId = "Tasks",
            partitionKeyValue = orgId,
            document = new
            {
                id = task.Id,
                organizationId = orgId,
                title = task.Title,
                description = task.Description ?? "",
                status,
                category = task.Category ?? "",
                assignedTo = task.AssignedTo,
                assignedToName = task.AssignedToName,
                createdBy = user?.UserId ?? "",
                createdByName = user?.FriendlyName ?? "",
                updatedBy = user?.UserId ?? "",
                updatedByName = user?.FriendlyName ?? "",
                priority = task.Priority,
                dueDate = task.DueDate,
                createdAt = now,
                updatedAt = now,
                tenantId = orgId,
                events
            }
        };

        string url = $"{GenericDataApiBase}/api/generic-data";
        return await PostAsync<TaskItem>(url, doc);
    }

    public async Task<bool> DeleteTaskItemAsync(string taskId)
    {
        string orgId = GetOrganizationId();
        // Same URL shape as the task update route. The bool from DeleteAsync is returned
        // unchanged.
        string url = $"{GenericDataApiBase}/api/generic-data/TasksDB/Tasks/{orgId}/{taskId}";
        return await DeleteAsync(url);
    }

    public async Task UpdateTaskItemAsync(TaskItem task)
    {
        // The session organization is used first, then the task's own OrganizationId, then an
        // empty string, matching UpdateAlarmAsync.
        string orgId = GetOrganizationId()
            ?? task.OrganizationId
            ?? "";
        string url = $"{GenericDataApiBase}/api/generic-data/TasksDB/Tasks/{orgId}/{task.Id}";

        // createdBy and createdAt are kept from the task. updatedAt is stamped with the current
        // UTC time only when the caller left it null. If task.Events is null, the null-conditional
        // skips Select and ToArray, so events is sent as null rather than as an empty array.
        var doc = new
        {
            id = task.Id,
            organizationId = orgId,
            title = task.Title,
            description = task.Description ?? "",
            status = task.Status,
            category = task.Category ?? "",
            assignedTo = task.AssignedTo,
            assignedToName = task.AssignedToName,
            createdBy = task.CreatedBy,
            createdByName = task.CreatedByName,
            updatedBy = task.UpdatedBy ?? "",
            updatedByName = task.UpdatedByName ?? "",
            priority = task.Priority,
            dueDate = task.DueDate,
            createdAt = task.CreatedAt,
            updatedAt = task.UpdatedAt ?? DateTime.UtcNow.ToString("O"),
            tenantId = orgId,
            events = task.Events?.Select(e => new {
                timestamp = e.Timestamp,
                fromStatus = e.FromStatus,
                toStatus = e.ToStatus,
                userId = e.UserId,
                userName = e.UserName,
                assignedFrom = e.AssignedFrom,
                assignedFromName = e.AssignedFromName,
                assignedToEmail = e.AssignedToEmail,
                assignedToName = e.AssignedToName
            }).ToArray()
        };

        // The body is sent bare because the URL carries database, container, partition and id.
        await PutAsync(url, doc);
    }

    // ───────────────────────────────────────────────────────
    // Ticket Items — via Organization API (tickets, comments, attachments)
    // ───────────────────────────────────────────────────────

    public async Task<List<TicketItem>> GetTicketsAsync()
    {
        var orgId = GetOrganizationId();
        var url = OrganizationApiBase + "/api/organizations/" + orgId + "/tickets";
        var items = await GetAsync<List<TicketItem>>(url);
        // A null response becomes an empty list, so callers can enumerate without checking.
        return items ?? new List<TicketItem>();
    }

    public async Task<TicketItem?> GetTicketAsync(int ticketId)
    {
        var orgId = GetOrganizationId();
        // Ticket ids are integers, so they can go straight into the path.
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}";
        return await GetAsync<TicketItem>(url);
    }

    public async Task<TicketItem> CreateTicketAsync(TicketItem ticket)
    {
        var orgId = GetOrganizationId();
        var url = OrganizationApiBase + "/api/organizations/" + orgId + "/tickets";

        // storeId falls back to "" while the other fields pass through as given. The create body
        // carries mood, serialNumber and priority but has no state or assignedTo.
        var body = new
        {
            title = ticket.Title,
            description = ticket.Description,
            tenantId = orgId,
            storeId = ticket.StoreId ?? "",
            zoneId = ticket.ZoneId,
            deviceId = ticket.DeviceId,
            customerName = ticket.CustomerName,
            customerMail = ticket.CustomerMail,
            customerCompany = ticket.CustomerCompany,
            product = ticket.Product,
            serialNumber = ticket.SerialNumber,
            mood = ticket.Mood,
            tags = ticket.Tags,
            priority = ticket.Priority
        };

        return await PostAsync<TicketItem>(url, body);
    }

    public async Task UpdateTicketAsync(int ticketId, TicketItem ticket)
    {
        var orgId = GetOrganizationId();
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}";

        // The update body adds state and assignedTo. It leaves out mood, serialNumber and
        // priority, which are sent only on creation.
        var body = new
        {
            title = ticket.Title,
            description = ticket.Description,
            state = ticket.State,
            tenantId = orgId,
            storeId = ticket.StoreId ?? "",
            zoneId = ticket.ZoneId,
            deviceId = ticket.DeviceId,
            customerName = ticket.CustomerName,
            customerMail = ticket.CustomerMail,
            customerCompany = ticket.CustomerCompany,
            product = ticket.Product,
            assignedTo = ticket.AssignedTo,
            tags = ticket.Tags
        };

        await PutAsync(url, body);
    }

    public async Task<bool> DeleteTicketAsync(int ticketId)
    {
        var orgId = GetOrganizationId();
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}";
        return await DeleteAsync(url);
    }

    public async Task<List<TicketComment>> GetTicketCommentsAsync(int ticketId)
    {
        var orgId = GetOrganizationId();
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}/comments";
        var comments = await GetAsync<List<TicketComment>>(url);
        // Same rule as GetTicketsAsync: a null response becomes an empty list.
        return comments ?? new List<TicketComment>();
    }

    public async Task<TicketComment?> AddTicketCommentAsync(int ticketId, string text)
    {
        var orgId = GetOrganizationId();
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}/comments";

        // The body holds only the comment text.
        var body = new { text };
        return await PostAsync<TicketComment>(url, body);
    }

    public async Task<List<TicketAttachment>> GetTicketAttachmentsAsync(int ticketId)
    {
        var orgId = GetOrganizationId();
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}/attachments";
        var attachments = await GetAsync<List<TicketAttachment>>(url);
        // A null response becomes an empty list.
        return attachments ?? new List<TicketAttachment>();
    }

    public async Task<TicketAttachment?> UploadTicketAttachmentAsync(int ticketId, string fileName, byte[] fileBytes)
    {
        var orgId = GetOrganizationId();
        // The file name travels in the query string, escaped, so a name like "a b.pdf" becomes
        // "a%20b.pdf".
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/tickets/{ticketId}/attachments?fileName={Uri.EscapeDataString(fileName)}";

        // The raw byte body bypasses the JSON helpers, so the auth header has to be set here
        // before _httpClient sends the request.
        await SetAuthHeaderAsync();
        var content = new ByteArrayContent(fileBytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

        var response = await _httpClient.PostAsync(url, content);
        // A non-success status throws HttpRequestException, so deserialization only runs on a
        // successful response.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        // Deserialize returns null when the body is the JSON literal null, which matches the
        // nullable return type.
        return JsonSerializer.Deserialize<TicketAttachment>(json, JsonOptions);
    }

    // ───────────────────────────────────────────────────────
    // Access Control History — Generic Data API
    // ───────────────────────────────────────────────────────

    public async Task<List<AccessPointRecord>> GetAccessPointsAsync()
    {
        string orgId = GetOrganizationId();
        // There is no TOP clause, so every access point of the organization is returned, in no
        // stated order.
        var query = "SELECT * FROM c WHERE c.organizationId = '" + orgId + "'";

        return await QueryGenericDataAsync<AccessPointRecord>("AccessControlDB", "AccessPoints", query);
    }

    public async Task<List<AccessLogRecord>> GetAccessLogsAsync(int limit = 50)
    {
        string orgId = GetOrganizationId();
        // limit becomes the TOP count, so the default gives "SELECT TOP 50 * ...". The sort uses
        // the record's own timestamp field, not _ts.
        var query = $"SELECT TOP {limit} * FROM c WHERE c.organizationId = '{orgId}' ORDER BY c.timestamp DESC";

        return await QueryGenericDataAsync<AccessLogRecord>("AccessControlDB", "AccessLogs", query);
    }

    // ───────────────────────────────────────────────────────
    // One-Time Codes & Lock Users — Generic Data API
    // ───────────────────────────────────────────────────────

    public async Task<List<OneTimeCodeRecord>> GetOneTimeCodesAsync(int limit = 100)
    {
        string orgId = GetOrganizationId();
        // This is the same TOP pattern with a default of 100, sorted newest first by issuedAt.
        var query = $"SELECT TOP {limit} * FROM c WHERE c.organizationId = '{orgId}' ORDER BY c.issuedAt DESC";
        return await QueryGenericDataAsync<OneTimeCodeRecord>("AccessControlDB", "OneTimeCodes", query);
    }

    public async Task<List<LockUserRecord>> GetLockUsersAsync()
    {
        string orgId = GetOrganizationId();
        // There is no limit or order, so every lock user of the organization is returned.
        var query = "SELECT * FROM c WHERE c.organizationId = '" + orgId + "'";
        return await QueryGenericDataAsync<LockUserRecord>("AccessControlDB", "LockUsers", query);
    }

    /// <summary>Generates a OTC via the Access Control API.</summary>
    public async Task<GenerateOtcResponse?> GenerateOtcAsync(
        string storeId, string deviceId,
        string duration = "FifteenMinutes",
        string? userId = null, string? userPin = null, string? validFrom = null)
    {
        var orgId = GetOrganizationId();
        // storeId and deviceId are placed in the path as given.
        var url = $"{AccessControlApiBase}/api/organizations/{orgId}/stores/{storeId}/devices/{deviceId}/access/generate-code";

        // DURATION is always sent. The optional parameters are appended only when non-empty, so
        // null and "" are treated alike. For example, the default duration with userId "u1"
        // produces "?DURATION=FifteenMinutes&USER_ID=u1".
        url += $"?DURATION={Uri.EscapeDataString(duration)}";
        if (!string.IsNullOrEmpty(userId)) url += $"&USER_ID={Uri.EscapeDataString(userId)}";
        if (!string.IsNullOrEmpty(userPin)) url += $"&USER_PIN={Uri.EscapeDataString(userPin)}";
        if (!string.IsNullOrEmpty(validFrom)) url += $"&VALID_FROM={Uri.EscapeDataString(validFrom)}";

        // The code is requested with GET, and its result comes back as the response DTO.
        return await GetAsync<GenerateOtcResponse>(url);
    }

    /// <summary>Saves a newly issued OTC record via the Generic Data API.</summary>
    public async Task SaveOneTimeCodeAsync(OneTimeCodeRecord otc)
    {
        // The header is set first because the POST below goes straight through _httpClient.
        await SetAuthHeaderAsync();
        var url = $"{GenericDataApiBase}/api/generic-data";
        var body = new
        {
            databaseId = "AccessControlDB",
            containerId = "OneTimeCodes",
            partitionKeyValue = otc.OrganizationId ?? GetOrganizationId(),
            document = otc
        };
        // The whole record is serialized under document using JsonOptions. The response body is
        // not read, and only the status is checked.
        var json = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Saves an access log event via the Generic Data API.</summary>
    public async Task SaveAccessLogAsync(AccessLogRecord log)
    {
        // Same flow as SaveOneTimeCodeAsync, but the target is the AccessLogs container.
        await SetAuthHeaderAsync();
        var url = $"{GenericDataApiBase}/api/generic-data";
        var body = new
        {
            databaseId = "AccessControlDB",
            containerId = "AccessLogs",
            partitionKeyValue = log.OrganizationId ?? GetOrganizationId(),
            document = log
        };
        var json = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Marks an OTC as revoked via the Generic Data API.</summary>
    public async Task RevokeOtcAsync(string otcId)
    {
        var orgId = GetOrganizationId();
        // Backslashes are doubled before quotes are escaped. That way "a'b" becomes "a\'b". In the
        // reverse order the added backslash would itself be doubled to "a\\'b", which would end
        // the quoted literal early. A null otcId stays null and interpolates as empty text, which
        // matches nothing.
        var safeOtcId = otcId?.Replace("\\", "\\\\").Replace("'", "\\'");
        var records = await QueryGenericDataAsync<OneTimeCodeRecord>(
            "AccessControlDB", "OneTimeCodes",
            $"SELECT * FROM c WHERE c.id = '{safeOtcId}' AND c.organizationId = '{orgId}'");

        // A missing record throws InvalidOperationException carrying the requested id. No write is
        // attempted in that case.
        var code = records?.FirstOrDefault()
            ?? throw new InvalidOperationException($"OTC {otcId} not found.");

        // Only the local copy is changed. The whole fetched record, with its new status, is then
        // written back.
        code.Status = "revoked";

        // The header is set here because the PUT below uses _httpClient directly.
        await SetAuthHeaderAsync();
        var url = $"{GenericDataApiBase}/api/generic-data";
        // Unlike the alarm and task updates, this PUT goes to the collection root with the full
        // envelope, using the session organization as the partition key.
        var body = new
        {
            databaseId = "AccessControlDB",
            containerId = "OneTimeCodes",
            partitionKeyValue = orgId,
            document = code
        };
        var json = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PutAsync(url, content);
        // A non-success status throws, so a caller that gets no exception knows the PUT succeeded.
        response.EnsureSuccessStatusCode();
    }

    // ───────────────────────────────────────────────────────
    // Customer API
    // ───────────────────────────────────────────────────────

    public async Task<CustomerStatisticsDto?> GetCustomerStatisticsAsync()
    {
        var orgId = GetOrganizationId();
        // The customer API takes the organization id as the tenant_id query parameter rather than
        // as a path segment.
        var url = $"{CustomersApiBase}/api/v1/management/customers/statistics?tenant_id={orgId}";
        return await GetOrDefaultAsync<CustomerStatisticsDto>(url);
    }

    public async Task<List<CustomerDto>> GetCustomersAsync(string? status = null, string? type = null, string? search = null)
    {
        var orgId = GetOrganizationId();
        // Each filter is appended only when it is non-null and is escaped. An empty string is
        // still sent, unlike in GenerateOtcAsync. For example, status "active" with search "a b"
        // gives "tenant_id=X&status=active&search=a%20b".
        var query = $"tenant_id={orgId}";
        if (status != null) query += $"&status={Uri.EscapeDataString(status)}";
        if (type != null) query += $"&type={Uri.EscapeDataString(type)}";
        if (search != null) query += $"&search={Uri.EscapeDataString(search)}";

        var url = $"{CustomersApiBase}/api/v1/management/customers?{query}";
        var result = await GetOrDefaultAsync<CustomerListResponse>(url);
        // The list sits inside a response wrapper. A null response or null Items both become an
        // empty list.
        return result?.Items ?? new List<CustomerDto>();
    }

    public async Task<List<CardDto>> GetAllCardsAsync(string? status = null)
    {
        var orgId = GetOrganizationId();
        var query = $"tenant_id={orgId}";
        // Same optional-filter pattern, with status as the only filter.
        if (status != null) query += $"&status={Uri.EscapeDataString(status)}";

        var url = $"{CustomersApiBase}/api/v1/management/cards?{query}";
        var result = await GetOrDefaultAsync<CardListResponse>(url);
        return result?.Items ?? new List<CardDto>();
    }

    public async Task<List<ContractDto>> GetAllContractsAsync(string? status = null, string? rackDeviceId = null)
    {
        var orgId = GetOrganizationId();
        var query = $"tenant_id={orgId}";
        if (status != null) query += $"&status={Uri.EscapeDataString(status)}";
        // Both filters are optional. Each is appended only when non-null and is escaped.
        if (rackDeviceId != null) query += $"&rackDeviceId={Uri.EscapeDataString(rackDeviceId)}";

        var url = $"{CustomersApiBase}/api/v1/management/contracts?{query}";
        var result = await GetOrDefaultAsync<ContractListResponse>(url);
        return result?.Items ?? new List<ContractDto>();
    }

    public async Task<List<UnitDto>> GetUnitsAsync(string? rackDeviceId = null, string? state = null)
    {
        var orgId = GetOrganizationId();
        var query = $"tenant_id={orgId}";
        if (rackDeviceId != null) query += $"&rackDeviceId={Uri.EscapeDataString(rackDeviceId)}";
        // Same pattern, with optional rack device and state filters.
        if (state != null) query += $"&state={Uri.EscapeDataString(state)}";

        var url = $"{CustomersApiBase}/api/v1/management/units?{query}";
        var result = await GetOrDefaultAsync<UnitListResponse>(url);
        return result?.Items ?? new List<UnitDto>();
    }

    public async Task<CustomerDto?> GetCustomerAsync(string customerId)
    {
        var orgId = GetOrganizationId();
        // The customer id goes into the path as given, and the tenant comes from the session.
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}?tenant_id={orgId}";
        return await GetOrDefaultAsync<CustomerDto>(url);
    }

    public async Task<CustomerDto?> CreateCustomerAsync(CreateCustomerRequestDto request)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers?tenant_id={orgId}";
        // The request DTO is posted unchanged, and the created customer is returned.
        return await PostAsync<CustomerDto>(url, request);
    }

    public async Task<CustomerDto?> UpdateCustomerAsync(string customerId, UpdateCustomerRequestDto request)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}?tenant_id={orgId}";
        // PutOrDefaultAsync is used so the updated customer can be returned, unlike PutAsync
        // elsewhere, which returns nothing.
        return await PutOrDefaultAsync<CustomerDto>(url, request);
    }

    public async Task<CardDto?> IssueCardAsync(string customerId, IssueCardRequestDto request)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}/cards?tenant_id={orgId}";
        return await PostAsync<CardDto>(url, request);
    }

    public async Task<ContractDto?> CreateContractAsync(string customerId, CreateContractRequestDto request)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}/contracts?tenant_id={orgId}";
        return await PostAsync<ContractDto>(url, request);
    }

    public async Task<CustomerDto?> BlockCustomerAsync(string customerId, string reason)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}/block?tenant_id={orgId}";
        // The reason is the only field in the JSON body.
        return await PostAsync<CustomerDto>(url, new { reason });
    }

    public async Task<CustomerDto?> UnblockCustomerAsync(string customerId)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}/unblock?tenant_id={orgId}";
        // An empty anonymous object posts {} rather than no body.
        return await PostAsync<CustomerDto>(url, new { });
    }

    public async Task<bool> ArchiveCustomerAsync(string customerId)
    {
        var orgId = GetOrganizationId();
        var url = $"{CustomersApiBase}/api/v1/management/customers/{customerId}?tenant_id={orgId}";
        // This is a DELETE on the same URL GetCustomerAsync reads.
        return await DeleteAsync(url);
    }

    /// <summary>
    /// The card action URLs are shared here. The action becomes the last path segment, so
    /// "report-lost" gives .../cards/{cardId}/report-lost?tenant_id=...
    /// </summary>
    private string CardActionUrl(string customerId, string cardId, string action)
    {
        var orgId = GetOrganizationId();
        return $"{CustomersApiBase}/api/v1/management/customers/{customerId}/cards/{cardId}/{action}?tenant_id={orgId}";
    }
    /// <summary>
    /// Each card action posts {} and returns the updated card. ReplaceCardAsync instead posts the
    /// replacement DTO.
    /// </summary>
    public async Task<CardDto?> ActivateCardAsync(string customerId, string cardId) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "activate"), new { });

    public async Task<CardDto?> BlockCardAsync(string customerId, string cardId) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "block"), new { });

    public async Task<CardDto?> ReportLostCardAsync(string customerId, string cardId) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "report-lost"), new { });

    public async Task<CardDto?> UnblockCardAsync(string customerId, string cardId) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "unblock"), new { });

    public async Task<CardDto?> ReturnCardAsync(string customerId, string cardId) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "return"), new { });

    public async Task<CardDto?> ReplaceCardAsync(string customerId, string cardId, IssueCardRequestDto replacement) =>
        await PostAsync<CardDto>(CardActionUrl(customerId, cardId, "replace"), replacement);

    /// <summary>
    /// Same builder pattern for contract actions, with the action as the final path segment.
    /// </summary>
    private string ContractActionUrl(string customerId, string contractId, string action)
    {
        var orgId = GetOrganizationId();
        return $"{CustomersApiBase}/api/v1/management/customers/{customerId}/contracts/{contractId}/{action}?tenant_id={orgId}";
    }
    /// <summary>
    /// newEndDate is sent as a string exactly as the caller formats it.
    /// </summary>
    public async Task<ContractDto?> RenewContractAsync(string customerId, string contractId, string newEndDate) =>
        await PostAsync<ContractDto>(ContractActionUrl(customerId, contractId, "renew"), new { newEndDate });

    public async Task<ContractDto?> SuspendContractAsync(string customerId, string contractId) =>
        await PostAsync<ContractDto>(ContractActionUrl(customerId, contractId, "suspend"), new { });

    public async Task<ContractDto?> TerminateContractAsync(string customerId, string contractId, string reason) =>
        await PostAsync<ContractDto>(ContractActionUrl(customerId, contractId, "terminate"), new { reason });

    // ───────────────────────────────────────────────────────
    // Visitor/Identity & Visitation (Visitor API)
    // ───────────────────────────────────────────────────────

    public async Task<List<VisitorProfile>> GetVisitorsAsync()
    {
        var orgId = GetOrganizationId();
        // include_photo=true asks for photos in the list response. The visitors sit under the
        // wrapper's Visitors property.
        var url = $"{VisitationApiBase}/api/v1/management/visitors?tenant_id={orgId}&include_photo=true";
        var result = await GetOrDefaultAsync<VisitorListResponse>(url);
        return result?.Visitors ?? new List<VisitorProfile>();
    }

    public async Task<VisitorProfile?> GetVisitorDetailsAsync(string visitorId)
    {
        var orgId = GetOrganizationId();
        // No photo flag is sent on the single-visitor route.
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}?tenant_id={orgId}";
        return await GetOrDefaultAsync<VisitorProfile>(url);
    }

    public async Task<VisitorStatistics?> GetVisitorStatisticsAsync()
    {
        var orgId = GetOrganizationId();
        // The statistics route is tenant-scoped through the same tenant_id parameter.
        var url = $"{VisitationApiBase}/api/v1/management/visitors/statistics?tenant_id={orgId}";
        return await GetOrDefaultAsync<VisitorStatistics>(url);
    }
}
