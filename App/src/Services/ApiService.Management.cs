/*
 * Wraps the management REST endpoints of the device-management, concierge, signage and visitor
 * services as typed async methods on the partial ApiService. Most methods build an absolute URL,
 * escape each path segment with Uri.EscapeDataString, and may append tenant_id and device_id query
 * parameters through WithTenant and WithDevice. They then pass the body to the shared GetAsync,
 * PostAsync, PatchAsync, DeleteAsync or GetOrDefaultAsync helpers and unwrap the response
 * envelope. List calls turn a missing array into an empty list, while single-item concierge calls
 * throw InvalidOperationException when the envelope lacks the item. QueueSignageCommandAsync and
 * DownloadSignageMediaAsync call _httpClient directly and handle status codes themselves.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Identity.Client;

namespace App.Services;

public partial class ApiService : IAccountDeletionService
{
    /// <summary>PUTs an updated catalog product, then invalidates the command-center list cache.</summary>
    public async Task UpdateCatalogProductAsync(string code, Models.CatalogProduct product)
    {
        // The code is escaped as a single path segment, so a code containing '/' or '?' stays
        // inside products/{code} instead of changing the route.
        await PutAsync($"https://devicemanagement-api.vendor.example/api/products/{Uri.EscapeDataString(code)}", product);
        // Invalidation runs only after the PUT has completed; if PutAsync throws, the
        // catalogProducts entry is left as it was, so a later read can still return the pre-update
        // list.
        _cache.Invalidate("catalogProducts");
    }

    // ---------- Concierge design: management functions ----------

    private static string WithTenant(string url, string? tenantId) =>
        string.IsNullOrEmpty(tenantId) ? url : url + (url.Contains('?') ? "&" : "?") + "tenant_id=" + Uri.EscapeDataString(tenantId);

    /// <summary>
    /// Follows the same rule as WithTenant, but for device_id: a null or empty id returns the URL
    /// unchanged, and otherwise the escaped value is joined with '&amp;' when the URL already has a
    /// query and '?' when it does not. For example, WithDevice(WithTenant(url, "t1"), "d 1") gives
    /// url?tenant_id=t1&amp;device_id=d%201.
    /// </summary>
    private static string WithDevice(string url, string? deviceId) =>
        string.IsNullOrEmpty(deviceId) ? url : url + (url.Contains('?') ? "&" : "?") + "device_id=" + Uri.EscapeDataString(deviceId);

    /// <summary>GET /api/v1/management/concierge/layouts — published layout list.</summary>
    public async Task<List<Models.ConciergeLayout>> GetConciergeLayoutsAsync(string? tenantId = null, string? deviceId = null)
    {
        // Both helpers check for an existing '?', so applying tenant first and device second only
        // fixes the parameter order in the query string.
        const string url = "https://concierge.api.vendor.example/api/v1/management/concierge/layouts";
        var res = await GetAsync<Models.ConciergeLayoutListResponse>(WithDevice(WithTenant(url, tenantId), deviceId));
        // A response without a layouts array yields a new empty list, so callers can iterate
        // without a null check.
        return res.Layouts ?? [];
    }

    /// <summary>POST /api/v1/management/concierge/layouts — create a layout.</summary>
    public async Task<Models.ConciergeLayout> CreateConciergeLayoutAsync(Models.ConciergeLayout layout, string? tenantId = null)
    {
        // Only title, grid and tiles are sent; any other property of the passed layout, such as
        // its id, is left out of the create body.
        var req = new { title = layout.Title, grid = layout.Grid, tiles = layout.Tiles };
        var res = await PostAsync<Models.ConciergeLayoutResponse>(
            WithTenant("https://concierge.api.vendor.example/api/v1/management/concierge/layouts", tenantId), req);
        // The layout returned is the one in the server response, not the argument, so fields
        // assigned by the server come back to the caller.
        return res.Layout ?? throw new InvalidOperationException("The layout create response contained no layout.");
    }

    /// <summary>PATCH /api/v1/management/concierge/layouts/{id}.</summary>
    public async Task<Models.ConciergeLayout> UpdateConciergeLayoutAsync(string layoutId, Models.ConciergeLayout layout, string? tenantId = null)
    {
        // The body always carries all three fields, so a null Title, Grid or Tiles is still
        // written under its key, in whatever form JsonOptions gives null values.
        var req = new { title = layout.Title, grid = layout.Grid, tiles = layout.Tiles };
        var res = await PatchAsync<Models.ConciergeLayoutResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/layouts/{Uri.EscapeDataString(layoutId)}", tenantId), req);
        // Here the response itself may be null, and the null-conditional access turns that case
        // into the same InvalidOperationException as a missing layout.
        return res?.Layout ?? throw new InvalidOperationException("The layout update response contained no layout.");
    }

    /// <summary>
    /// PATCH /api/v1/management/concierge/layouts/{id} — replace which zones/stores render this layout.
    /// Only the supplied lists are written; pass null to leave that scope untouched.
    /// </summary>
    public async Task<Models.ConciergeLayout> UpdateConciergeLayoutAssignmentsAsync(string layoutId, IReadOnlyList<string>? zoneIds, IReadOnlyList<string>? storeIds, string? tenantId = null)
    {
        // A dictionary is used instead of an anonymous type so that an omitted scope has no key at
        // all. With both lists null the body is an empty object, while an empty list is still sent
        // under its key.
        var body = new Dictionary<string, object?>();
        if (zoneIds != null) body["zone_ids"] = zoneIds;
        if (storeIds != null) body["store_ids"] = storeIds;
        var res = await PatchAsync<Models.ConciergeLayoutResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/layouts/{Uri.EscapeDataString(layoutId)}", tenantId), body);
        return res?.Layout ?? throw new InvalidOperationException("The layout assignment response contained no layout.");
    }

    /// <summary>DELETE /api/v1/management/concierge/layouts/{id}.</summary>
    public Task<bool> DeleteConciergeLayoutAsync(string layoutId, string? tenantId = null)
        => DeleteAsync(WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/layouts/{Uri.EscapeDataString(layoutId)}", tenantId));

    /// <summary>POST /api/v1/management/concierge/layouts/{id}/publish.</summary>
    public async Task<Models.ConciergeLayout> PublishConciergeLayoutAsync(string layoutId, string? tenantId = null)
    {
        // The empty anonymous object is sent as the JSON body {}, because the layout to publish is
        // identified by the URL alone.
        var res = await PostAsync<Models.ConciergeLayoutResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/layouts/{Uri.EscapeDataString(layoutId)}/publish", tenantId), new { });
        return res.Layout ?? throw new InvalidOperationException("The layout publish response contained no layout.");
    }

    /// <summary>POST /api/v1/management/concierge/layouts/{id}/assign — assign to a device.</summary>
    public async Task<Models.ConciergeLayout> AssignConciergeLayoutToDeviceAsync(string layoutId, string deviceId, string? tenantId = null)
    {
        // The device is sent in the JSON body as device_id, not in the query string where
        // WithDevice would put it.
        var res = await PostAsync<Models.ConciergeLayoutResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/layouts/{Uri.EscapeDataString(layoutId)}/assign", tenantId), new { device_id = deviceId });
        return res.Layout ?? throw new InvalidOperationException("The layout assign response contained no layout.");
    }

    /// <summary>GET /api/v1/management/concierge/pages.</summary>
    public async Task<List<Models.ConciergePage>> GetConciergePagesAsync(string? tenantId = null, string? deviceId = null)
    {
        const string url = "https://concierge.api.vendor.example/api/v1/management/concierge/pages";
        var res = await GetAsync<Models.ConciergePageListResponse>(WithDevice(WithTenant(url, tenantId), deviceId));
        return res.Pages ?? [];
    }

    /// <summary>GET /api/v1/management/concierge/pages/{id} — full page with body.</summary>
    public async Task<Models.ConciergePage> GetConciergePageAsync(string pageId, string? tenantId = null)
    {
        // Fetches one page by id, filtered only by tenant; there is no device parameter on this
        // call.
        var res = await GetAsync<Models.ConciergePageResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/pages/{Uri.EscapeDataString(pageId)}", tenantId));
        return res.Page ?? throw new InvalidOperationException("The page response contained no page.");
    }

    /// <summary>POST /api/v1/management/concierge/pages.</summary>
    public async Task<Models.ConciergePage> CreateConciergePageAsync(Models.ConciergePage page, string? tenantId = null)
    {
        // The cast to object? lets ?? combine Body's type with a dictionary, so a page with a null
        // Body is sent with body as the empty object {} rather than null.
        var req = new { type = page.Type, title = page.Title, body = (object?)page.Body ?? new Dictionary<string, object?>() };
        var res = await PostAsync<Models.ConciergePageResponse>(
            WithTenant("https://concierge.api.vendor.example/api/v1/management/concierge/pages", tenantId), req);
        return res.Page ?? throw new InvalidOperationException("The page create response contained no page.");
    }

    /// <summary>PATCH /api/v1/management/concierge/pages/{id}.</summary>
    public async Task<Models.ConciergePage> UpdateConciergePageAsync(string pageId, Models.ConciergePage page, string? tenantId = null)
    {
        // The title key is always present, and body is added only when Page.Body is non-null, so
        // an update without a body sends just the title.
        var req = new Dictionary<string, object?> { ["title"] = page.Title };
        if (page.Body is { } body) req["body"] = body;
        var res = await PatchAsync<Models.ConciergePageResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/pages/{Uri.EscapeDataString(pageId)}", tenantId), req);
        return res?.Page ?? throw new InvalidOperationException("The page update response contained no page.");
    }

    /// <summary>DELETE /api/v1/management/concierge/pages/{id}.</summary>
    public Task<bool> DeleteConciergePageAsync(string pageId, string? tenantId = null)
        => DeleteAsync(WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/pages/{Uri.EscapeDataString(pageId)}", tenantId));

    /// <summary>POST /api/v1/management/concierge/pages/{id}/publish.</summary>
    public async Task<Models.ConciergePage> PublishConciergePageAsync(string pageId, string? tenantId = null)
    {
        // As with layout publishing, the body is {} and the response envelope must contain the
        // page, or the call throws.
        var res = await PostAsync<Models.ConciergePageResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/pages/{Uri.EscapeDataString(pageId)}/publish", tenantId), new { });
        return res.Page ?? throw new InvalidOperationException("The page publish response contained no page.");
    }

    /// <summary>GET /api/v1/management/concierge/ui-templates.</summary>
    public async Task<List<Models.ConciergeUiTemplate>> GetConciergeUiTemplatesAsync(string? tenantId = null)
    {
        const string url = "https://concierge.api.vendor.example/api/v1/management/concierge/ui-templates";
        var res = await GetAsync<Models.ConciergeUiTemplateListResponse>(WithTenant(url, tenantId));
        return res.Templates ?? [];
    }

    /// <summary>POST /api/v1/management/concierge/ui-templates/{id}/apply.</summary>
    public async Task<Models.ConciergeUiTemplateApplyResponse> ApplyConciergeUiTemplateAsync(string templateId, string? tenantId = null)
    {
        var res = await PostAsync<Models.ConciergeUiTemplateApplyResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/ui-templates/{Uri.EscapeDataString(templateId)}/apply", tenantId), new { });
        // The whole apply envelope is returned as is; only a null response becomes an exception.
        return res ?? throw new InvalidOperationException("The UI template apply response was empty.");
    }

    /// <summary>GET /api/v1/management/concierge/content-templates.</summary>
    public async Task<List<Models.ConciergeContentTemplate>> GetConciergeContentTemplatesAsync(string? tenantId = null)
    {
        const string url = "https://concierge.api.vendor.example/api/v1/management/concierge/content-templates";
        var res = await GetAsync<Models.ConciergeContentTemplateListResponse>(WithTenant(url, tenantId));
        return res.Templates ?? [];
    }

    /// <summary>
    /// POST /api/v1/management/concierge/content-templates/{id}/apply?device_id=… —
    /// the device id is appended only when given.
    /// </summary>
    public async Task<Models.ConciergeContentTemplateApplyResponse> ApplyConciergeContentTemplateAsync(string templateId, string? tenantId = null, string? deviceId = null)
    {
        // The tenant is added first, so with both values set the URL ends in
        // /apply?tenant_id=…&device_id=….
        var url = WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/content-templates/{Uri.EscapeDataString(templateId)}/apply", tenantId);
        // The device id is added here rather than through WithDevice, and the check is
        // IsNullOrWhiteSpace. A blank id such as " " is therefore left out, whereas WithDevice
        // would append it.
        if (!string.IsNullOrWhiteSpace(deviceId))
            url += $"{(url.Contains('?') ? '&' : '?')}device_id={Uri.EscapeDataString(deviceId)}";
        var res = await PostAsync<Models.ConciergeContentTemplateApplyResponse>(url, new { });
        return res ?? throw new InvalidOperationException("The content template apply response was empty.");
    }

    // ---------- Concierge theming: Themed UI Designs ----------

    /// <summary>GET /api/v1/management/concierge/ui-designs.</summary>
    public async Task<List<Models.ConciergeUiDesign>> GetConciergeUiDesignsAsync(string? tenantId = null)
    {
        // Themed UI designs follow the same list pattern: a tenant filter only, and a missing
        // designs array becomes an empty list.
        const string url = "https://concierge.api.vendor.example/api/v1/management/concierge/ui-designs";
        var res = await GetAsync<Models.ConciergeUiDesignListResponse>(WithTenant(url, tenantId));
        return res.Designs ?? [];
    }

    /// <summary>POST /api/v1/management/concierge/ui-designs/{id}/apply.</summary>
    public async Task<Models.ConciergeUiDesignApplyResponse> ApplyConciergeUiDesignAsync(string designId, string? tenantId = null)
    {
        var res = await PostAsync<Models.ConciergeUiDesignApplyResponse>(
            WithTenant($"https://concierge.api.vendor.example/api/v1/management/concierge/ui-designs/{Uri.EscapeDataString(designId)}/apply", tenantId), new { });
        return res ?? throw new InvalidOperationException("The UI design apply response was empty.");
    }

    // ---------- Design branding (logos + themed-UI designs) ----------
    // Same contract on each of the three APIs, their own base URLs:
    // ui-logos (logo list), branding (applied design; DELETE clears), branding/preview.

    /// <summary>GET /api/v1/management/{app}/ui-logos.</summary>
    public async Task<List<Models.DesignLogo>> GetConciergeLogosAsync(string? tenantId = null)
    {
        // All three logo calls deserialize into the shared UiLogoListResponse type, so concierge,
        // signage and visitor logos come back as the same DesignLogo model.
        var res = await GetAsync<Models.UiLogoListResponse>(WithTenant("https://concierge.api.vendor.example/api/v1/management/concierge/ui-logos", tenantId));
        return res.Logos ?? [];
    }

    /// <summary>
    /// Without a device id, no request is made and the task completes with null. With one, the
    /// result is whatever GetOrDefaultAsync returns for the branding endpoint.
    /// </summary>
    public Task<Models.AppliedDesignResponse?> GetConciergeDesignAsync(string? deviceId = null) =>
        string.IsNullOrEmpty(deviceId) ? Task.FromResult<Models.AppliedDesignResponse?>(null)
        : GetOrDefaultAsync<Models.AppliedDesignResponse>($"https://concierge.api.vendor.example/api/v1/management/concierge/branding?device_id={Uri.EscapeDataString(deviceId)}");

    /// <summary>
    /// The null-forgiving operator only affects the compiler. A null deviceId reaches
    /// Uri.EscapeDataString, which throws ArgumentNullException before any request, so callers must
    /// pass a device id even though the parameter is optional.
    /// </summary>
    public Task<Models.ApplyDesignResponse?> ApplyConciergeDesignAsync(string logoId, string seedColor, string? deviceId = null) =>
        PostAsync<Models.ApplyDesignResponse>($"https://concierge.api.vendor.example/api/v1/management/concierge/branding?device_id={Uri.EscapeDataString(deviceId!)}", new { logo_id = logoId, seed_color = seedColor });

    /// <summary>
    /// A DELETE on the branding resource clears the design applied to the device, and deviceId must
    /// be non-null, as for ApplyConciergeDesignAsync.
    /// </summary>
    public Task<bool> ResetConciergeDesignAsync(string? deviceId = null)
        => DeleteAsync($"https://concierge.api.vendor.example/api/v1/management/concierge/branding?device_id={Uri.EscapeDataString(deviceId!)}");

    /// <summary>
    /// Preview is scoped by tenant instead of device and sends only seed_color; unlike apply, it
    /// carries no logo_id.
    /// </summary>
    public Task<Models.DesignPreviewResponse?> PreviewConciergeDesignAsync(string seedColor, string? tenantId = null) =>
        PostAsync<Models.DesignPreviewResponse>(WithTenant("https://concierge.api.vendor.example/api/v1/management/concierge/branding/preview", tenantId), new { seed_color = seedColor });

    /// <summary>GET /api/v1/management/signage/ui-logos.</summary>
    public async Task<List<Models.DesignLogo>> GetSignageLogosAsync(string? tenantId = null)
    {
        // The signage branding methods mirror the concierge ones and differ only in the host and
        // the signage path segment.
        var res = await GetAsync<Models.UiLogoListResponse>(WithTenant("https://signage.api.vendor.example/api/v1/management/signage/ui-logos", tenantId));
        return res.Logos ?? [];
    }

    /// <summary>
    /// Works like GetConciergeDesignAsync: with no device id there is no request and the result is
    /// null.
    /// </summary>
    public Task<Models.AppliedDesignResponse?> GetSignageDesignAsync(string? deviceId = null) =>
        string.IsNullOrEmpty(deviceId) ? Task.FromResult<Models.AppliedDesignResponse?>(null)
        : GetOrDefaultAsync<Models.AppliedDesignResponse>($"https://signage.api.vendor.example/api/v1/management/signage/branding?device_id={Uri.EscapeDataString(deviceId)}");

    /// <summary>
    /// deviceId must be non-null here; a null value throws from Uri.EscapeDataString before
    /// anything is sent.
    /// </summary>
    public Task<Models.ApplyDesignResponse?> ApplySignageDesignAsync(string logoId, string seedColor, string? deviceId = null) =>
        PostAsync<Models.ApplyDesignResponse>($"https://signage.api.vendor.example/api/v1/management/signage/branding?device_id={Uri.EscapeDataString(deviceId!)}", new { logo_id = logoId, seed_color = seedColor });

    public Task<bool> ResetSignageDesignAsync(string? deviceId = null)
        => DeleteAsync($"https://signage.api.vendor.example/api/v1/management/signage/branding?device_id={Uri.EscapeDataString(deviceId!)}");

    public Task<Models.DesignPreviewResponse?> PreviewSignageDesignAsync(string seedColor, string? tenantId = null) =>
        PostAsync<Models.DesignPreviewResponse>(WithTenant("https://signage.api.vendor.example/api/v1/management/signage/branding/preview", tenantId), new { seed_color = seedColor });

    // ---------- Signage ----------

    /// <summary>GET /api/v1/management/signage/screens.</summary>
    public async Task<List<Models.SignageScreen>> GetSignageScreensAsync()
    {
        // Signage calls take no tenant parameter, so the URL is fixed.
        var res = await GetAsync<Models.SignageScreenListResponse>(
            "https://signage.api.vendor.example/api/v1/management/signage/screens");
        return res.Screens ?? [];
    }

    /// <summary>PATCH /api/v1/management/signage/screens/{screenId}.</summary>
    public async Task<Models.SignageScreenMutationResponse> UpdateSignageScreenAsync(
        string screenId, object patchBody)
    {
        // The other signage mutations return null when the envelope is missing, but here a null
        // envelope throws. Callers therefore get a SignageScreenMutationResponse or an exception,
        // and patchBody is passed through unchanged.
        return await PatchAsync<Models.SignageScreenMutationResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/screens/{Uri.EscapeDataString(screenId)}",
            patchBody) ?? throw new InvalidOperationException("The screen update response contained no envelope.");
    }

    /// <summary>DELETE /api/v1/management/signage/screens/{screenId}.</summary>
    public Task<bool> DeleteSignageScreenAsync(string screenId) =>
        DeleteAsync($"https://signage.api.vendor.example/api/v1/management/signage/screens/{Uri.EscapeDataString(screenId)}");

    /// <summary>POST /api/v1/management/signage/screens/{screenId}/commands.</summary>
    public async Task<bool> QueueSignageCommandAsync(string screenId, string command, object? @params = null)
    {
        // This method builds and sends its own request on _httpClient instead of using PostAsync,
        // so it sets the auth header itself before posting.
        await SetAuthHeaderAsync();
        // params is added only when given, so a command without parameters sends just the command
        // key.
        var body = new Dictionary<string, object?> { ["command"] = command };
        if (@params != null) body["params"] = @params;

        // The serialized JSON is kept in reqJson so the same text is both sent and recorded in
        // ApiConsole.
        var reqJson = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(reqJson, System.Text.Encoding.UTF8, "application/json");
        var url = $"https://signage.api.vendor.example/api/v1/management/signage/screens/{Uri.EscapeDataString(screenId)}/commands";

        // The stopwatch times only the HTTP round trip. It is stopped as soon as the response
        // arrives, before any body is read for logging.
        var sw = Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.PostAsync(url, content);
            sw.Stop();

            // A 422 is logged as an ordinary HTTP entry, not as an error, and is reported to the
            // caller as false instead of an exception.
            if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
            {
                var c422 = await response.Content.ReadAsStringAsync();
                AppLog.Instance.Http("POST", url, 422, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("POST", url, 422, sw.ElapsedMilliseconds, reqJson, c422);
                return false;
            }

            // Any other non-success status is logged to both AppLog and ApiConsole, after which
            // EnsureSuccessStatusCode throws HttpRequestException.
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, err);
                ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, err);
                response.EnsureSuccessStatusCode();
            }

            // The success body is read only so it can be recorded in ApiConsole; the method
            // returns true whatever the body contains.
            AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
            var ok = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, ok);
            return true;
        }
        catch (Exception ex) when (response is null || response.IsSuccessStatusCode)
        {
            // The catch filter skips the HttpRequestException raised for a failed status, since
            // response is then non-null and unsuccessful and that case was already logged. It
            // covers failures with no response yet, such as a network error, or failures after a
            // success, such as reading the body. Stopping an already stopped stopwatch has no
            // effect.
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            // A bare throw rethrows the original exception with its stack trace to the caller.
            throw;
        }
    }

    /// <summary>GET /api/v1/management/signage/playlists.</summary>
    public async Task<List<Models.SignagePlaylist>> GetSignagePlaylistsAsync()
    {
        // A missing playlists array becomes an empty list.
        var res = await GetAsync<Models.SignagePlaylistListResponse>(
            "https://signage.api.vendor.example/api/v1/management/signage/playlists");
        return res.Playlists ?? [];
    }

    /// <summary>GET /api/v1/management/signage/page-templates — the template catalog.</summary>
    public async Task<List<Models.SignagePageTemplate>> GetSignagePageTemplatesAsync()
    {
        var res = await GetAsync<Models.SignagePageTemplateListResponse>(
            "https://signage.api.vendor.example/api/v1/management/signage/page-templates");
        return res.Templates ?? [];
    }

    /// <summary>GET /api/v1/management/signage/pages.</summary>
    public async Task<List<Models.SignagePage>> GetSignagePagesAsync()
    {
        // Signage reads have no tenant or device filter, unlike the concierge reads.
        var res = await GetAsync<Models.SignagePageListResponse>(
            "https://signage.api.vendor.example/api/v1/management/signage/pages");
        return res.Pages ?? [];
    }

    /// <summary>GET /api/v1/management/signage/pages/{pageId}.</summary>
    public async Task<Models.SignagePage?> GetSignagePageAsync(string pageId)
    {
        // Returns null rather than throwing when the response or its page is missing, so callers
        // must handle a null page.
        var res = await GetAsync<Models.SignagePageResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/pages/{Uri.EscapeDataString(pageId)}");
        return res?.Page;
    }

    /// <summary>
    /// POST /api/v1/management/signage/pages. With a templateKey the page is created from
    /// that template; otherwise it is stored from the given raw html, with the defaults
    /// when any are given.
    /// </summary>
    public async Task<Models.SignagePage?> CreateSignagePageAsync(string name, string? templateKey = null, string? html = null, IReadOnlyDictionary<string, string>? defaults = null)
    {
        // templateKey takes precedence: when it is set, html and defaults are ignored. Otherwise
        // defaults is sent only if it has at least one entry, so a name, some html and an empty
        // dictionary produce a body of just name and html. The html key is sent even when html is
        // null.
        object req = templateKey is not null
            ? new { name, template_key = templateKey }
            : (defaults is { Count: > 0 } ? new { name, html, defaults } : new { name, html });
        var res = await PostAsync<Models.SignagePageResponse>("https://signage.api.vendor.example/api/v1/management/signage/pages", req);
        return res?.Page;
    }

    /// <summary>Appends a page as a slide to a playlist via the add_slide patch action.</summary>
    public async Task<Models.SignagePlaylist?> AddPageSlideToSignagePlaylistAsync(string playlistId, string pageId, int durationSeconds = 10, int? position = null)
    {
        // position is included only when it has a value. The pattern matches any int, so 0 is
        // sent, while null leaves the key out. The slide type is always page, and its duration
        // defaults to 10 seconds.
        object body = position is { } pos
            ? new { action = "add_slide", slide = new { type = "page", page_id = pageId, duration_seconds = durationSeconds }, position = pos }
            : new { action = "add_slide", slide = new { type = "page", page_id = pageId, duration_seconds = durationSeconds } };
        var res = await PatchAsync<Models.SignagePlaylistResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/playlists/{Uri.EscapeDataString(playlistId)}", body);
        return res?.Playlist;
    }

    /// <summary>Removes a slide from a playlist via the remove_slide patch action.</summary>
    public async Task<Models.SignagePlaylist?> RemoveSlideFromSignagePlaylistAsync(string playlistId, string slideId)
    {
        // A slide is removed by a PATCH on the playlist, selected through the action field, not by
        // a DELETE on a slide resource.
        var res = await PatchAsync<Models.SignagePlaylistResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/playlists/{Uri.EscapeDataString(playlistId)}",
            new { action = "remove_slide", slide_id = slideId });
        return res?.Playlist;
    }

    /// <summary>
    /// Downloads a signage media file; the URL is absolute or relative to the signage base.
    /// The content type falls back to one guessed from the file extension.
    /// </summary>
    public async Task<(byte[] Data, string ContentType)> DownloadSignageMediaAsync(string mediaUrl)
    {
        // An absolute URL is used as is; any string that does not parse as absolute is resolved
        // against SignageApiBase using standard relative-URI rules.
        Uri url = Uri.TryCreate(mediaUrl, UriKind.Absolute, out var absolute)
                  ? absolute
                  : new Uri(new Uri(SignageApiBase), mediaUrl);
        // The response is disposed when the method returns, after its bytes have been read.
        using var response = await _httpClient.GetAsync(url);
        // A non-2xx status throws HttpRequestException before any data is read.
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadAsByteArrayAsync();
        // Only the media type is kept, without any charset parameter. When the server sends no
        // Content-Type, the path's extension decides, case-insensitively: .../logo.PNG gives
        // image/png, and any other extension, or none, falls back to image/jpeg. AbsolutePath
        // excludes the query string, so a.svg?v=2 still counts as SVG.
        var contentType = response.Content.Headers.ContentType?.MediaType
                          ?? (url.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml"
                              : url.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                              : url.AbsolutePath.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp"
                              : "image/jpeg");
        return (data, contentType);
    }

    /// <summary>PATCH /api/v1/management/signage/pages/{pageId}.</summary>
    public async Task<Models.SignagePage?> UpdateSignagePageAsync(string pageId, object patchBody)
    {
        // PatchAsync serializes patchBody exactly as given; this method adds no fields and returns
        // null when the response or its page is missing.
        var res = await PatchAsync<Models.SignagePageResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/pages/{Uri.EscapeDataString(pageId)}",
            patchBody);
        return res?.Page;
    }

    /// <summary>DELETE /api/v1/management/signage/pages/{pageId}.</summary>
    public Task<bool> DeleteSignagePageAsync(string pageId) =>
        DeleteAsync($"https://signage.api.vendor.example/api/v1/management/signage/pages/{Uri.EscapeDataString(pageId)}");

    /// <summary>POST /api/v1/management/signage/playlists.</summary>
    public async Task<Models.SignagePlaylist?> CreateSignagePlaylistAsync(string name)
    {
        // Only the name is sent, and the new playlist is returned from the response envelope, or
        // null when it is absent.
        var res = await PostAsync<Models.SignagePlaylistResponse>(
            "https://signage.api.vendor.example/api/v1/management/signage/playlists", new { name });
        return res?.Playlist;
    }

    /// <summary>PATCH /api/v1/management/signage/playlists/{playlistId}.</summary>
    public async Task<Models.SignagePlaylist?> UpdateSignagePlaylistAsync(string playlistId, object patchBody)
    {
        var res = await PatchAsync<Models.SignagePlaylistResponse>(
            $"https://signage.api.vendor.example/api/v1/management/signage/playlists/{Uri.EscapeDataString(playlistId)}",
            patchBody);
        return res?.Playlist;
    }

    /// <summary>DELETE /api/v1/management/signage/playlists/{playlistId}.</summary>
    public Task<bool> DeleteSignagePlaylistAsync(string playlistId) =>
        DeleteAsync($"https://signage.api.vendor.example/api/v1/management/signage/playlists/{Uri.EscapeDataString(playlistId)}");

    // ---------- Visitation (management/policies + branding) ----------

    /// <summary>GET /api/v1/management/policies.</summary>
    public async Task<List<Models.VisitationPolicy>> GetVisitationPoliciesAsync()
    {
        // Visitation calls use the visitor host and add no tenant query parameter.
        var res = await GetAsync<Models.VisitationPolicyListResponse>(
            "https://visitor.api.vendor.example/api/v1/management/policies");
        return res.Policies ?? [];
    }

    /// <summary>POST /api/v1/management/policies — saves the policy markdown.</summary>
    public Task SaveVisitationPolicyAsync(string markdown) =>
        PostAsync<Models.VisitationSaveResponse>(
            "https://visitor.api.vendor.example/api/v1/management/policies",
            new { policy_markdown = markdown });

    /// <summary>GET /api/v1/management/branding/{tenantId} — null when none saved (404).</summary>
    public Task<Models.VisitationBranding?> GetVisitationBrandingAsync(string tenantId) =>
        GetOrDefaultAsync<Models.VisitationBranding>(
            $"https://visitor.api.vendor.example/api/v1/management/branding/{Uri.EscapeDataString(tenantId)}");

    /// <summary>POST /api/v1/management/branding — logo as base64 plus css.</summary>
    public Task SaveVisitationBrandingAsync(string logoBase64, string css) =>
        PostAsync<Models.VisitationSaveResponse>(
            "https://visitor.api.vendor.example/api/v1/management/branding",
            new { logo_base64 = logoBase64, css });

    /// <summary>
    /// Visitor logos are at management/ui-logos, without the app segment that the concierge and
    /// signage paths have.
    /// </summary>
    public async Task<List<Models.DesignLogo>> GetVisitationLogosAsync(string? tenantId = null)
    {
        var res = await GetAsync<Models.UiLogoListResponse>(WithTenant("https://visitor.api.vendor.example/api/v1/management/ui-logos", tenantId));
        return res.Logos ?? [];
    }

    /// <summary>
    /// The visitor service calls the resource design rather than branding; as in the other apps, a
    /// missing device id means no request and a null result.
    /// </summary>
    public Task<Models.AppliedDesignResponse?> GetVisitationDesignAsync(string? deviceId = null) =>
        string.IsNullOrEmpty(deviceId) ? Task.FromResult<Models.AppliedDesignResponse?>(null)
        : GetOrDefaultAsync<Models.AppliedDesignResponse>($"https://visitor.api.vendor.example/api/v1/management/design?device_id={Uri.EscapeDataString(deviceId)}");

    /// <summary>
    /// A null deviceId throws ArgumentNullException from Uri.EscapeDataString, as in the concierge
    /// and signage apply calls.
    /// </summary>
    public Task<Models.ApplyDesignResponse?> ApplyVisitationDesignAsync(string logoId, string seedColor, string? deviceId = null) =>
        PostAsync<Models.ApplyDesignResponse>($"https://visitor.api.vendor.example/api/v1/management/design?device_id={Uri.EscapeDataString(deviceId!)}", new { logo_id = logoId, seed_color = seedColor });

    public Task<bool> ResetVisitationDesignAsync(string? deviceId = null)
        => DeleteAsync($"https://visitor.api.vendor.example/api/v1/management/design?device_id={Uri.EscapeDataString(deviceId!)}");

    /// <summary>
    /// Preview is scoped by tenant and posts only seed_color.
    /// </summary>
    public Task<Models.DesignPreviewResponse?> PreviewVisitationDesignAsync(string seedColor, string? tenantId = null) =>
        PostAsync<Models.DesignPreviewResponse>(WithTenant("https://visitor.api.vendor.example/api/v1/management/design/preview", tenantId), new { seed_color = seedColor });

    // ---------- Tags management (func-app built-in API) ----------

    /// <summary>Mints unwritten tags via func app POST /api/virtual-devices/mint.</summary>
    public Task<List<Models.Tag>?> MintTagsAsync(int count)
    {
        // count is sent in the body without any range check, and the result is the deserialized
        // tag list, which may be null.
        const string url = "https://devicemanagement-api.vendor.example/api/virtual-devices/mint";
        return PostAsync<List<Models.Tag>>(url, new { count });
    }

    /// <summary>Lists previously minted tags via func app GET /api/virtual-devices.</summary>
    public Task<List<Models.Tag>?> GetTagsAsync()
    {
        const string url = "https://devicemanagement-api.vendor.example/api/virtual-devices";
        // The result type is a nullable list, so callers must handle null as well as an empty
        // list.
        return GetAsync<List<Models.Tag>?>(url);
    }

    /// <summary>Marks the tag as written via POST /api/virtual-devices/{virtualId}/written.</summary>
    public Task<Models.Tag?> MarkTagWrittenAsync(string virtualId)
    {
        var url = $"https://devicemanagement-api.vendor.example/api/virtual-devices/{virtualId}/written";
        // An empty JSON object is posted, and the tag is identified only by the URL.
        return PostAsync<Models.Tag?>(url, new { });
    }

    /// <summary>
    /// Pairs the product behind a tag via POST /api/virtual-devices/{virtualId}/pair-product,
    /// sending the device type and the optional serial number and product name.
    /// </summary>
    public Task PairTagProductAsync(string virtualId, string deviceType, string? serialNumber = null, string? productName = null)
    {
        var url = $"https://devicemanagement-api.vendor.example/api/virtual-devices/{virtualId}/pair-product";
        // The anonymous type always has serial_number and product_name members, so whether null
        // values appear in the JSON depends on JsonOptions. The response is typed as object? and
        // discarded, because the method returns a plain Task.
        return PostAsync<object?>(url, new { device_type = deviceType, serial_number = serialNumber, product_name = productName });
    }

    /// <summary>Stamps tags as exported via POST /api/virtual-devices/mark-exported.</summary>
    public Task<Models.MarkExportedResult?> MarkTagsExportedAsync(IEnumerable<string> virtualIds)
    {
        var url = "https://devicemanagement-api.vendor.example/api/virtual-devices/mark-exported";
        // ToList enumerates virtualIds exactly once, here, so a lazy sequence is materialized
        // before serialization and the body holds a JSON array.
        return PostAsync<Models.MarkExportedResult?>(url, new { virtual_ids = virtualIds.ToList() });
    }
}
