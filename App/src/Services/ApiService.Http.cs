/*
 * Wraps the shared _httpClient in per-verb request helpers. Each helper awaits SetAuthHeaderAsync,
 * times the call with a Stopwatch, logs to AppLog and in most cases to ApiConsole, and then either
 * deserializes the body with JsonOptions or throws. The helpers differ mainly in how they treat
 * 404 and blank bodies: some turn a 404 into null, false or an empty list, and the rest let it
 * surface as an exception. The query, paged-query and upsert helpers post a database and container
 * name to the generic-data endpoints, and GetAlarmPageAsync builds its filter text for the paged
 * one. The Data Manager path is different: SendDataAsync catches every error, returns null and
 * leaves a readable reason in LastDataError, which DescribeFailure builds.
 */
using System.Net.Http.Json;
using App.Models;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Services;

namespace App.Services;

public partial class ApiService : IAccountDeletionService
{
    /// <summary>
    /// GET where 404 legitimately means "no such thing" rather than an error. Everything else still throws.
    /// </summary>
    private async Task<T?> GetOrNotFoundAsync<T>(string url) where T : class
    {
        // Runs before the stopwatch starts, so the time spent setting the header is not counted in
        // the logged duration.
        await SetAuthHeaderAsync();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // response stays null until the server answers. The catch filters below use that to tell
        // transport failures, which get an Error entry, from HTTP failures, which are already
        // logged as HttpError.
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.GetAsync(url);
            // The body is read before the status check so that the 404 and error paths can log it
            // too. The stopwatch stops after the read, so the logged time here includes
            // downloading the body, unlike the POST helpers.
            var raw = await response.Content.ReadAsStringAsync();
            sw.Stop();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                AppLog.Instance.Http("GET", url, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("GET", url, 404, sw.ElapsedMilliseconds, null, raw);
                // A 404 gives null instead of an exception, so a caller sees a missing item the
                // same way as the blank-body case below.
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Instance.HttpError("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, raw);
                ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, raw);
                // Any other failure throws InvalidOperationException rather than
                // HttpRequestException, with the numeric and named status plus Summarize(raw) in
                // the message.
                throw new InvalidOperationException(
                    $"The server refused ({(int)response.StatusCode} {response.StatusCode}): {Summarize(raw)}");
            }
            else
                AppLog.Instance.Http("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, raw);
            // A blank or whitespace body, such as from a 204, gives null. A JsonException from
            // deserializing is not logged by the catch below, because response is set by then.
            return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, JsonOptions);
        }
        catch (Exception ex) when (response == null)
        {
            // Only failures before any response reach here, such as network errors, timeouts or
            // cancellation. The refusal thrown above has a response, so it passes by without a
            // second log entry.
            sw.Stop();
            AppLog.Instance.Error("Api", $"GET {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    // Generic Data backend — runs a query against a database container.
    private async Task<List<T>> QueryGenericDataAsync<T>(string databaseName, string containerName, string query,
        params (string Name, object? Value)[] parameters)
    {
        await SetAuthHeaderAsync();
        const string url = "https://generic-data-api.example/api/generic-data/query";

        // Values travel as the query's @-named parameters; without any, the body keeps its three keys.
        object request = parameters.Length == 0
            ? new { databaseName, containerName, query }
            : new { databaseName, containerName, query, parameters = parameters.Select(p => new { name = p.Name, value = p.Value }) };
        // With parameters ("@org", "x"), the body gains parameters: [{ name: "@org", value: "x" }]
        // next to the three fixed keys.
        var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            // The content is read back as text before sending so that ApiConsole shows the exact
            // JSON sent. StringContent is buffered, so the send that follows can still read it.
            var requestJson = await content.ReadAsStringAsync();
            response = await _httpClient.PostAsync(url, content);
            sw.Stop();
            // logUrl only labels log entries with the database, container and OrganizationStamp().
            // The request itself goes to url.
            var logUrl = $"{url} ({databaseName}/{containerName}) {OrganizationStamp()}";
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                // A container that doesn't exist (or an org with no data) is an empty result, not a failure — same
                // treatment the single-resource GetOrNotFoundAsync path gets.
            {
                AppLog.Instance.Http("POST", logUrl, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("POST", logUrl, 404, sw.ElapsedMilliseconds, requestJson, null);
                return new List<T>();
            }
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, requestJson, errBody);
                // EnsureSuccessStatusCode throws HttpRequestException here. Because the response
                // is set and unsuccessful, the outer catch filter lets it pass without another
                // entry.
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var rawJson = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, requestJson, rawJson);
            try
            {
                // A body of JSON null becomes an empty list, so a returned result is never null.
                return JsonSerializer.Deserialize<List<T>>(rawJson, JsonOptions) ?? new List<T>();
            }
            catch (JsonException jsonEx)
            {
                // The raw body is cut to 3000 characters plus an ellipsis, so for a 5000-character
                // body only the first 3000 are logged. The rethrown JsonException is then logged
                // again by the outer catch, because the status was a success.
                AppLog.Instance.Error("Api", $"JSON deserialization failed for query {databaseName}/{containerName}\n" +
                    $"  Target type: List<{typeof(T).Name}>\n" +
                    $"  Raw JSON (first 3000 chars): {(rawJson.Length > 3000 ? rawJson[..3000] + "…" : rawJson)}", jsonEx);
                throw;
            }
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            // Reached for failures before a response and for exceptions after a success status,
            // such as the JsonException above. Exceptions from unsuccessful statuses skip it.
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST query {databaseName}/{containerName} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    // Paged variant of the above — same endpoint family, same error mapping, plus a page size and an
    // optional continuation token (pass back the previous page's continuation token to fetch the next).
    private async Task<(List<T> Items, string? ContinuationToken)> QueryGenericDataPagedAsync<T>(
        string databaseName, string containerName, string query,
        int pageSize = 50, string? continuationToken = null)
    {
        await SetAuthHeaderAsync();
        const string url = "https://generic-data-api.example/api/generic-data/query-paged";

        // The body has no parameters member, so any filter values must already be part of the
        // query text. pageSize defaults to 50.
        var request = new { databaseName, containerName, query, pageSize, continuationToken };
        var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            var requestJson = await content.ReadAsStringAsync();
            response = await _httpClient.PostAsync(url, content);
            sw.Stop();
            var logUrl = $"{url} ({databaseName}/{containerName}) {OrganizationStamp()}";
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                AppLog.Instance.Http("POST", logUrl, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("POST", logUrl, 404, sw.ElapsedMilliseconds, requestJson, null);
                // A 404 yields an empty page with no continuation token.
                return (new List<T>(), null);
            }
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, requestJson, errBody);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var rawJson = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, requestJson, rawJson);
            try
            {
                var paged = JsonSerializer.Deserialize<PagedGenericDataResponse<T>>(rawJson, JsonOptions);
                // Either member may be missing. A null Items becomes an empty list, and the token
                // passes through as is, possibly null.
                return (paged?.Items ?? new List<T>(), paged?.ContinuationToken);
            }
            catch (JsonException jsonEx)
            {
                AppLog.Instance.Error("Api", $"JSON deserialization failed for paged query {databaseName}/{containerName}\n" +
                    $"  Raw JSON (first 3000 chars): {(rawJson.Length > 3000 ? rawJson[..3000] + "…" : rawJson)}", jsonEx);
                throw;
            }
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST paged query {databaseName}/{containerName} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    // Pages on the server — one page at a time, so the client never holds the lot.
    public async Task<(List<Alarm> Items, string? ContinuationToken)> GetAlarmPageAsync(
        string? continuationToken = null, int pageSize = 50,
        string? priority = null, string? status = null, string? search = null)
    {
        var orgId = GetOrganizationId();
        // The organization condition is always first, so every query is scoped to the caller's
        // organization and the other filters are ANDed onto it. Each value goes through
        // EscapeSqlLiteral before it is placed inside single quotes, because the paged request
        // carries no parameter list.
        var conds = new List<string> { $"c.organizationId = '{EscapeSqlLiteral(orgId)}'" };
        // Blank filters are skipped, so null, "" and "  " all mean no filter on that field.
        if (!string.IsNullOrWhiteSpace(priority)) conds.Add($"c.priority = '{EscapeSqlLiteral(priority)}'");
        if (!string.IsNullOrWhiteSpace(status)) conds.Add($"c.status = '{EscapeSqlLiteral(status)}'");
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search term is trimmed and escaped once, and the same text is reused in all
            // three CONTAINS calls.
            var s = EscapeSqlLiteral(search.Trim());
            // Substring match across name, message and error code.
            conds.Add($"(CONTAINS(c.name, '{s}', true) OR CONTAINS(c.message, '{s}', true) OR CONTAINS(c.errorCode, '{s}', true))");
        }

        // With only a priority filter, the text becomes SELECT * FROM c WHERE c.organizationId =
        // '…' AND c.priority = '…' ORDER BY c._ts DESC, so the highest _ts comes first.
        var query = $"SELECT * FROM c WHERE {string.Join(" AND ", conds)} ORDER BY c._ts DESC";
        // The paged helper turns a 404 into an empty page, so a missing container shows as no
        // alarms rather than an error.
        return await QueryGenericDataPagedAsync<Alarm>("AlarmsDB", "Alarms", query, pageSize, continuationToken);
    }

    // Upserts a command document. The upsert endpoint returns nothing, so we only care that it succeeded.
    private async Task PostGenericCommandAsync(string databaseName, string containerName, object commandBody)
    {
        await SetAuthHeaderAsync();
        const string url = "https://generic-data-api.example/api/generic-data/upsert";
        // The command object is wrapped as body next to the database and container names, the same
        // envelope shape the query helpers use.
        var content = new StringContent(
            JsonSerializer.Serialize(new { databaseName, containerName, body = commandBody }, JsonOptions),
            Encoding.UTF8, "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var response = await _httpClient.PostAsync(url, content);
            sw.Stop();
            var logUrl = $"{url} ({databaseName}/{containerName}) {OrganizationStamp()}";
            // This Http entry is written for every status, including failures. A failure then also
            // gets an HttpError entry with the response body. Nothing from this method goes to
            // ApiConsole.
            AppLog.Instance.Http("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds);
            if (!response.IsSuccessStatusCode)
            {
                var respBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", logUrl, (int)response.StatusCode, sw.ElapsedMilliseconds, respBody);
                response.EnsureSuccessStatusCode();
            }
        }
        catch (Exception ex)
        {
            // This catch has no filter, so an HttpRequestException from EnsureSuccessStatusCode is
            // also logged here as an Error before it is rethrown, unlike the helpers that filter
            // on response.
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST command {databaseName}/{containerName} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>POST and deserialize the response. Use for endpoints that return data.</summary>
    private async Task<T> PostAsync<T>(string url, object body)
    {
        await SetAuthHeaderAsync();
        // The request JSON is kept as a string so that both log paths can show exactly what was
        // sent.
        var reqJson = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(
            reqJson,
            Encoding.UTF8,
            "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.PostAsync(url, content);
            sw.Stop();
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, errBody);
                // Throws HttpRequestException. The catch filter skips it because the response was
                // unsuccessful, and it was already logged above.
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var rawJson = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, rawJson);
            try
            {
                // A body of JSON null throws InvalidOperationException, so callers never receive
                // null. A blank body makes the deserializer throw JsonException instead, which is
                // logged with the truncated text.
                return JsonSerializer.Deserialize<T>(rawJson, JsonOptions)
                       ?? throw new InvalidOperationException($"Failed to deserialize response from {url}");
            }
            catch (JsonException jsonEx)
            {
                AppLog.Instance.Error("Api", $"JSON deserialization failed for POST {url}\n" +
                    $"  Target type: {typeof(T).Name}\n" +
                    $"  Raw JSON (first 3000 chars): {(rawJson.Length > 3000 ? rawJson[..3000] + "…" : rawJson)}", jsonEx);
                throw;
            }
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            // Catches network failures before a response and any exception after a success status,
            // including the InvalidOperationException for a null result.
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>PUT with no response body expected.</summary>
    private async Task PutAsync(string url, object body)
    {
        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(
            reqJson,
            Encoding.UTF8,
            "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.PutAsync(url, content);
            sw.Stop();
            // The body is read on both paths only so that it can be logged; it is never returned.
            var respBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Instance.HttpError("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, respBody);
                ApiConsole.Instance.Log("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respBody);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
                // Reached only after a success, because the failure branch has already thrown at
                // EnsureSuccessStatusCode.
                ApiConsole.Instance.Log("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respBody);
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"PUT {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>
    /// PUT where 404 legitimately means "no such thing" rather than an error.
    /// Everything else still throws.
    /// </summary>
    private async Task<T?> PutOrDefaultAsync<T>(string url, object body) where T : class
    {
        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(body, JsonOptions);
        var content = new StringContent(reqJson, Encoding.UTF8, "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.PutAsync(url, content);
            sw.Stop();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                AppLog.Instance.Http("PUT", url, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("PUT", url, 404, sw.ElapsedMilliseconds, reqJson, null);
                // A 404 returns null without reading the body, so the server's 404 text is not
                // logged.
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, errBody);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var raw = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("PUT", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, raw);
            // A blank success body also returns null, so the result alone cannot tell a 404 apart
            // from an empty 200 or 204.
            return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, JsonOptions);
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"PUT {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>
    /// Sends a request of any method and deserializes the response — for the verbs the helpers
    /// above don't cover. body is only attached when non-null, so a body-less call is sent without one.
    /// serializeOptions overrides the default serializer options for the request body.
    /// </summary>
    private async Task<T?> SendAndReadAsync<T>(HttpMethod method, string url, object? body,
        JsonSerializerOptions? serializeOptions = null, CancellationToken ct = default) where T : class
    {
        // All sending, logging and error mapping happen in SendForBodyAsync; this method only
        // turns the raw text into T.
        var raw = await SendForBodyAsync(method, url, body, serializeOptions, ct);
        // The response is always read with JsonOptions; serializeOptions affects only the request
        // body.
        return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, JsonOptions);
    }

    /// <summary>Issues the request and returns the raw response body.</summary>
    private async Task<string> SendForBodyAsync(HttpMethod method, string url, object? body,
        JsonSerializerOptions? serializeOptions, CancellationToken ct)
    {
        await SetAuthHeaderAsync();
        // A null body gives a null reqJson. That skips the content below and logs no request body.
        var reqJson = body == null ? null : JsonSerializer.Serialize(body, serializeOptions ?? JsonOptions);

        // The request message is disposed when the method returns, after the response body has
        // been read.
        using var request = new HttpRequestMessage(method, url);
        if (reqJson != null)
            request.Content = new StringContent(reqJson, Encoding.UTF8, "application/json");

        var verb = method.Method;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.SendAsync(request, ct);
            // The body is read with ct before the status check so that a refusal can carry it. The
            // stopwatch therefore includes the download.
            var raw = await response.Content.ReadAsStringAsync(ct);
            sw.Stop();
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Instance.HttpError(verb, url, (int)response.StatusCode, sw.ElapsedMilliseconds, raw);
                ApiConsole.Instance.Log(verb, url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, raw);
                var httpEx = new InvalidOperationException(
                    $"The server refused ({(int)response.StatusCode} {response.StatusCode}): {Summarize(raw)}");
                // Callers can read the status and full body from ex.Data["HttpStatus"] and
                // ex.Data["HttpBody"] instead of parsing the message text.
                httpEx.Data["HttpStatus"] = (int)response.StatusCode;
                httpEx.Data["HttpBody"] = raw;
                throw httpEx;
            }
            else
                AppLog.Instance.Http(verb, url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            ApiConsole.Instance.Log(verb, url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, raw);
            return raw;
        }
        catch (Exception ex) when (response == null && !(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Only pre-response failures reach here. A cancellation requested through ct is
            // excluded, so a deliberate cancel is not logged as an error. An
            // OperationCanceledException from a client timeout, with ct not cancelled, is still
            // logged.
            sw.Stop();
            AppLog.Instance.Error("Api", $"{verb} {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>PATCH with no response body expected — for partial updates that don't echo anything back.</summary>
    private async Task PatchAsync(string url, object body, JsonSerializerOptions? serializeOptions = null)
    {
        await SetAuthHeaderAsync();
        // serializeOptions replaces JsonOptions for this request body only.
        var reqJson = JsonSerializer.Serialize(body, serializeOptions ?? JsonOptions);
        var content = new StringContent(
            reqJson,
            Encoding.UTF8,
            "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
            response = await _httpClient.SendAsync(request);
            sw.Stop();
            // The body is read on every outcome for logging, as in PutAsync, and then discarded.
            var respRaw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                AppLog.Instance.HttpError("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, respRaw);
                ApiConsole.Instance.Log("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respRaw);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
                // As in PutAsync, this line runs only after a success, since the failure branch
                // throws first.
                ApiConsole.Instance.Log("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respRaw);
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"PATCH {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>PATCH and deserialize the response. Use for endpoints that return the updated entity.</summary>
    private async Task<T> PatchAsync<T>(string url, object body, JsonSerializerOptions? serializeOptions = null) where T : class
    {
        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(body, serializeOptions ?? JsonOptions);
        var content = new StringContent(
            reqJson,
            Encoding.UTF8,
            "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
            response = await _httpClient.SendAsync(request);
            sw.Stop();
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, errBody);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var respJson = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("PATCH", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
            // A blank body returns default!, which is null for the class T even though the
            // signature promises a value. A caller that may receive an empty echo has to handle
            // null.
            return string.IsNullOrWhiteSpace(respJson) ? default! : JsonSerializer.Deserialize<T>(respJson, JsonOptions)!;
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"PATCH {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>DELETE — returns true when the resource was deleted, false when it didn't exist.</summary>
    private async Task<bool> DeleteAsync(string url)
    {
        await SetAuthHeaderAsync();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.DeleteAsync(url);
            sw.Stop();
            // A 404 returns false, so deleting something already gone is not an error. Its body is
            // not read.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                AppLog.Instance.Http("DELETE", url, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("DELETE", url, 404, sw.ElapsedMilliseconds, null, null);
                return false;
            }
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("DELETE", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("DELETE", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, errBody);
                response.EnsureSuccessStatusCode();
            }
            else
                AppLog.Instance.Http("DELETE", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
                // Runs only on success, since failures throw at EnsureSuccessStatusCode.
                ApiConsole.Instance.Log("DELETE", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, null);
            // Any 2xx status, including 204, gives true.
            return true;
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"DELETE {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    // ---- Data Manager (generic-data read / upsert / delete, tenant-stamped) ----

    /// <summary>Why the last Data Manager call failed, surfaced from the server body rather than HTTP 400.</summary>
    public string? LastDataError { get; private set; }

    /// <summary>
    /// Appends path to the fixed base URL and adds tenant_id plus each extra pair whose value is
    /// non-empty. Values are URI-escaped and keys are used as given. For example, path "items",
    /// orgId "o 1" and extras ("type","x") and ("q",null) give
    /// …/api/data/items?tenant_id=o%201&amp;type=x. With no orgId and no non-empty extras, no "?"
    /// is added.
    /// </summary>
    private static string DataUrl(string path, string? orgId, params (string Key, string? Value)[] extra)
    {
        var url = "https://assets.data-platform.example/api/data/" + path;
        var qs = new List<string>();
        if (!string.IsNullOrEmpty(orgId)) qs.Add("tenant_id=" + Uri.EscapeDataString(orgId));
        foreach (var (k, v) in extra)
            if (!string.IsNullOrEmpty(v)) qs.Add($"{k}={Uri.EscapeDataString(v)}");
        return qs.Count > 0 ? $"{url}?{string.Join("&", qs)}" : url;
    }

    /// <summary>
    /// Sends a Data Manager request and returns the deserialized body or null. Unlike the helpers
    /// above, it reports failure only through LastDataError and never by throwing. LastDataError is
    /// shared by all calls on this instance and is overwritten by the next call, so it has to be
    /// read right after the await.
    /// </summary>
    private async Task<T?> SendDataAsync<T>(HttpMethod method, string url, object? body = null,
        JsonSerializerOptions? writeOptions = null) where T : class
    {
        // Cleared first so that a reason from an earlier call never describes this one. A null
        // result with LastDataError still null therefore means a successful blank body.
        LastDataError = null;
        await SetAuthHeaderAsync();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(method, url);
            // The ID token from AuthService goes in an extra x-b2c-token header beside whatever
            // SetAuthHeaderAsync set. Without a token, the header is left off.
            var id = AuthService.Instance.IdToken;
            if (!string.IsNullOrEmpty(id)) request.Headers.TryAddWithoutValidation("x-b2c-token", id);
            // JsonContent.Create sets the JSON content type. writeOptions replaces JsonOptions for
            // the request only.
            if (body != null) request.Content = JsonContent.Create(body, options: writeOptions ?? JsonOptions);

            // Both the request and the response are disposed when the try block ends.
            using var response = await _httpClient.SendAsync(request);
            sw.Stop();
            var raw = await response.Content.ReadAsStringAsync();
            // The Http entry is written for every status. ApiConsole gets the response body but no
            // request body on this path.
            AppLog.Instance.Http(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds);
            ApiConsole.Instance.Log(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, raw);

            if (!response.IsSuccessStatusCode)
            {
                // Surface the server's reason, not just the status — "400" alone tells a user nothing.
                LastDataError = DescribeFailure(raw, (int)response.StatusCode);
                AppLog.Instance.Warn("Data", $"{method.Method} {url} → {(int)response.StatusCode}: {LastDataError}");
                // A failure returns null instead of throwing, so callers must check LastDataError
                // to tell a failure from an empty success.
                return null;
            }
            return string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, JsonOptions);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON errors in a successful body all land here. They
            // also return null, with the exception message as the reason.
            sw.Stop();
            LastDataError = ex.Message;
            AppLog.Instance.Error("Data", $"{method.Method} {url} failed", ex);
            return null;
        }
    }

    /// <summary>Turns a Data Manager failure into a sentence a user can act on.</summary>
    private static string DescribeFailure(string? json, int status)
    {
        // The server body is tried first. The status messages below are used only when the body is
        // blank, is not JSON, or holds nothing usable.
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // A body of JSON null gives a null err and drops through to the status message.
                var err = JsonSerializer.Deserialize<DataErrorResponse>(json, JsonOptions);
                // For example, Error "Invalid" with Errors ["name is required", "size too large"]
                // becomes "Invalid: name is required; size too large".
                if (err != null)
                {
                    // Validation failures name every offending field; the flat "error" only carries one.
                    if (err.Errors is { Count: > 0 })
                        return $"{err.Error}: {string.Join("; ", err.Errors)}";
                    if (err.Code == "referenced_by")
                    {
                        // Objects counts entries that still use a type. 1 gives "1 entry still use
                        // this type — delete them first." and 3 gives "3 entries …". Zero or null
                        // falls through to the child and related counts.
                        if (err.Objects is > 0)
                            return $"{err.Objects} entr{(err.Objects == 1 ? "y" : "ies")} still use this type — " +
                                   "delete them first.";
                        // With 2 children and no related objects, the text is "Still referenced by
                        // 2 child object(s) — remove those first.". With both, the parts are
                        // joined by "and". With neither, the server's error or "Still referenced."
                        // is used.
                        var detail = new List<string>();
                        if (err.Children is { Count: > 0 }) detail.Add($"{err.Children.Count} child object(s)");
                        if (err.Related is { Count: > 0 }) detail.Add($"{err.Related.Count} related object(s)");
                        return detail.Count > 0
                            ? "Still referenced by " + string.Join(" and ", detail) + " — remove those first."
                            : (err.Error ?? "Still referenced.");
                    }
                    // Any other code with a non-blank error returns the server's text unchanged.
                    if (!string.IsNullOrWhiteSpace(err.Error)) return err.Error!;
                }
            }
            catch (JsonException) { /* not JSON — fall through to the generic message */ }
        }
        // For example, a 403 with an empty body gives "Not allowed for this organization.", and a
        // 500 gives "Request failed (500).".
        return status switch
        {
            401 => "Not signed in, or this organization has no access to the Data Manager.",
            403 => "Not allowed for this organization.",
            404 => "Not found.",
            _ => $"Request failed ({status}).",
        };
    }
}
