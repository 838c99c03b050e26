using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Models;
using Avalonia.Threading;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace App.Services;

/// <summary>
/// The app-wide SignalR connection to the backend notification hub.
///
/// The server negotiates first and then the client connects:
///   POST /api/signalr/negotiate?organizationId=… → { url, accessToken }
///     • url          — the hub to connect to
///     • accessToken  — the JWT the hub accepts; it is chosen by the backend,
///                      not the platform token the client sent
///   then the client connects to that URL over WebSockets, skipping the
///   SignalR negotiate step.
///
/// A failed negotiate is NOT a connection and must never be logged as one.
///
/// Connection state is exposed as Connecting / Connected / Reconnecting /
/// Disconnected / Error, and every accepted notification is announced on
/// NotificationReceived.
/// </summary>
public sealed class NotificationService : IAsyncDisposable
{
    private static NotificationService? _instance;
    /// <summary>
    /// Created on first access. DisposeAsync clears it, so the next access builds a fresh instance
    /// with empty notifications, counters and state.
    /// </summary>
    public static NotificationService Instance => _instance ??= new NotificationService();

    private const string Tag = "SignalR";

    private HubConnection? _hub;
    private string? _tenantId;
    private string? _userId;
    private string? _clientUrl;
    /// <summary>
    /// Hub token from the latest negotiate. It is held only until the connection's first token
    /// request takes it and is null after that, so every later request negotiates again.
    /// </summary>
    private string? _pendingAccessToken;
    /// <summary>
    /// DisconnectAsync sets this for the whole of StopAsync and cleanup, so a Closed callback on
    /// another thread reports Disconnected instead of Error. It is volatile so that thread sees the
    /// write.
    /// </summary>
    private volatile bool _stoppingDeliberately;

    private static readonly HttpClient _http = new(new BackendRedirectHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    // System.Text.Json on both sides is case-sensitive; the server sends
    // lower-camelCase.
    private static readonly JsonSerializerOptions NegotiateJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Deserialization binds the body's url and accessToken to these constructor parameters. Either
    /// one can still come back null or empty, so NegotiateAsync checks both after parsing.
    /// </summary>
    private sealed record NegotiateResult(string Url, string AccessToken);

    /// <summary>
    /// Current connection state: Disconnected, Connecting, Connected,
    /// Reconnecting or Error.
    /// </summary>
    public string ConnectionState { get; private set; } = "Disconnected";

    /// <summary>Received notifications, newest first, capped at 200.
    /// </summary>
    public ObservableCollection<NotificationPayload> Notifications { get; } = new();

    /// <summary>Raised with the new state whenever ConnectionState changes.
    /// </summary>
    public event Action<string>? StateChanged;

    /// <summary>
    /// Fires for every accepted notification, regardless of which SignalR
    /// method name the server used.
    /// </summary>
    public event Action<NotificationPayload>? NotificationReceived;

    /// <summary>Total notifications received this session (for display).
    /// </summary>
    public int TotalReceived { get; private set; }

    /// <summary>The host clients connect to — the negotiated url's authority.
    /// </summary>
    public string Endpoint => _clientUrl is not null
        ? new Uri(_clientUrl).GetLeftPart(UriPartial.Authority)
        : NotNegotiated;

    /// <summary>The hub on that host, read from the negotiated url.
    /// </summary>
    public string Hub => HubFromClientUrl(_clientUrl) ?? NotNegotiated;

    /// <summary>The organization the last connection attempt was made for.
    /// </summary>
    public string? TenantId => _tenantId;

    /// <summary>
    /// True only when the hub's transport is connected for exactly this
    /// organization.
    /// </summary>
    public bool IsConnectedTo(string tenantId) =>
        _hub is { State: HubConnectionState.Connected } &&
        string.Equals(_tenantId, tenantId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The ConnectionId. Null with SkipNegotiation, which skips the
    /// step that assigns one. Not an error.
    /// </summary>
    public string? ConnectionId => _hub?.ConnectionId;

    public string? UserId => _userId;
    public string ClientUrl => _clientUrl ?? NotNegotiated;

    public string[] ListeningMethods => _listeningMethods;

    // Every method name a notification could arrive under.
    private static readonly string[] _listeningMethods = {
        "ReceiveNotification", "newMessage",
        "SendMessage", "BroadcastMessage", "ReceiveMessage", "Notify", "OnMessage",
        "Push", "Alert", "Update", "Event", "Message", "Notification",
        "Send", "Broadcast", "NotifyAll", "SendAll", "ReceiveEvent", "OnNotification", "OnEvent",
    };

    /// <summary>
    /// Endpoint, Hub and ClientUrl show this until the first negotiate succeeds. DisconnectAsync
    /// does not clear _clientUrl, so afterwards they keep the last negotiated host.
    /// </summary>
    private const string NotNegotiated = "(not negotiated)";

    private const string NegotiatePath = "/api/signalr/negotiate";

    private NotificationService() { }

    // --- Negotiation ---------------------------------------------------

    /// <summary>
    /// Calls the backend negotiate endpoint and returns where to connect plus the
    /// JWT that will be accepted there.
    /// </summary>
    private static async Task<NegotiateResult> NegotiateAsync(
        string tenantId,
        Func<Task<string?>> accessTokenProvider,
        CancellationToken ct)
    {
        // Auth failures belong to the same failure taxonomy as connect failures.
        var token = await accessTokenProvider();
        // An empty provider result stops here, before any request is built, so no request is sent
        // with an empty bearer value.
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException(
                "SignalR negotiate needs a platform access token, but none was available — sign in again.");

        var url = "https://organization.api.vendor.example/api/signalr/negotiate?organizationId=" + Uri.EscapeDataString(tenantId);
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // A failed negotiate MUST throw rather than be treated as a connection.
        var sw = Stopwatch.StartNew();
        // ct cancels the send, and the client's 30-second timeout also applies. Either one
        // surfaces as an exception, which ConnectAsync records as Error.
        using var response = await _http.SendAsync(request, ct);
        sw.Stop();
        // The body is read before the status check so that a failed call can log what the server
        // returned.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, body);
            throw new InvalidOperationException(
                $"SignalR negotiate failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
        // Malformed JSON throws JsonException here. It propagates like any other negotiate
        // failure.
        var parsed = JsonSerializer.Deserialize<NegotiateResult>(body, NegotiateJsonOptions);
        if (parsed is null || string.IsNullOrEmpty(parsed.Url) || string.IsNullOrEmpty(parsed.AccessToken))
            throw new InvalidOperationException("SignalR negotiate returned no url/accessToken.");
        return parsed;
    }

    private static string? HubFromClientUrl(string? clientUrl)
    {
        if (string.IsNullOrEmpty(clientUrl)) return null;
        var query = new Uri(clientUrl).Query;
        var i = query.IndexOf("hub=", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        i += "hub=".Length;
        var end = query.IndexOf('&', i);
        return Uri.UnescapeDataString(end < 0 ? query[i..] : query[i..end]);
    }

    // --- Connection ----------------------------------------------------

    /// <summary>
    /// Establishes the notification hub connection for one organization.
    ///
    ///   <paramref name="accessTokenProvider"/> — supplies the PLATFORM access
    /// token used to call the negotiate endpoint. It is exchanged for the hub URL
    /// and the JWT that hub will accept; that JWT is what reaches SignalR, not
    /// the token passed in. Required: without it this fails loudly rather than
    /// connecting. On reconnects the provider is used again to negotiate a
    /// fresh hub token.
    /// </summary>
    public async Task ConnectAsync(
        string tenantId,
        string userId,
        Func<Task<string?>>? accessTokenProvider = null,
        CancellationToken ct = default)
    {
        // Only one hub lives at a time. An existing one is stopped and disposed, and its pending
        // token is cleared, before any new state is written.
        if (_hub is not null)
        {
            AppLog.Instance.Warn(Tag, "Already connected — disconnecting first");
            await DisconnectAsync();
        }

        // Recorded before the provider check and before negotiating. TenantId therefore reports
        // the attempted organization even when the attempt fails, and incoming messages are
        // filtered against it.
        _tenantId = tenantId;
        _userId = userId;

        if (accessTokenProvider is null)
        {
            SetState("Error");
            AppLog.Instance.Error(Tag, "No access token provider — cannot negotiate; refusing to connect");
            throw new ArgumentNullException(
                nameof(accessTokenProvider),
                "SignalR needs a platform token provider to call the backend negotiate endpoint.");
        }

        AppLog.Instance.Info(Tag, $"Negotiating with backend (tenant={tenantId}, user={userId})");
        SetState("Connecting");
        try
        {
            var negotiated = await NegotiateAsync(tenantId, accessTokenProvider, ct);
            _clientUrl = negotiated.Url;
            // Parked in the field for the AccessTokenProvider below, so the first StartAsync uses
            // this token without a second negotiate.
            _pendingAccessToken = negotiated.AccessToken;
            AppLog.Instance.Info(Tag, "Negotiated " + negotiated.Url + " — connecting");

            _hub = new HubConnectionBuilder()
                .WithUrl(negotiated.Url, options =>
                {
                    // The first call hands over the token from the negotiate that
                    // chose this URL; later calls (reconnects) negotiate a fresh one.
                    options.AccessTokenProvider = async () =>
                    {
                        // Exchange makes the handover one-shot: if two token requests overlap,
                        // only one of them receives the pending token.
                        var pending = Interlocked.Exchange(ref _pendingAccessToken, null);
                        if (pending is not null) return pending;
                        AppLog.Instance.Info(Tag, "Re-negotiating client token for reconnect");
                        // Uses CancellationToken.None because ct belongs to the original
                        // ConnectAsync call, and a reconnect much later must not be cancelled by
                        // it. A throw here fails only that reconnect attempt.
                        return (await NegotiateAsync(tenantId, accessTokenProvider, CancellationToken.None)).AccessToken;
                    };
                    // The negotiated URL is the hub itself; SignalR's own
                    // negotiate step is skipped.
                    options.SkipNegotiation = true;
                    // Skipping negotiation requires the WebSockets transport.
                    options.Transports = HttpTransportType.WebSockets;
                })
                .WithAutomaticReconnect(new RetryPolicy())
                .Build();

            // Handlers are attached before StartAsync so nothing raised during start is missed.
            // CleanupHub detaches these same three.
            _hub.Closed += OnClosed;
            _hub.Reconnecting += OnReconnecting;
            _hub.Reconnected += OnReconnected;

            foreach (var method in _listeningMethods)
            {
                // Each foreach iteration has its own method variable, so every handler logs the
                // name it was registered under. All names feed the same parser.
                _hub.On<string>(method, json => OnNotificationReceived(method, json));
            }

            // If StartAsync throws, the built hub stays in _hub. The next ConnectAsync or
            // DisconnectAsync disposes it.
            await _hub.StartAsync(ct);

            // Reached only after StartAsync returns. Any failure above lands in Error and is
            // rethrown.
            SetState("Connected");
            AppLog.Instance.Info(Tag, "StartAsync completed");
            AppLog.Instance.Info(Tag, $"  Hub.State  = {_hub.State}");
            AppLog.Instance.Info(Tag, "  ConnectionId = " + (_hub.ConnectionId ?? "(null)"));
            AppLog.Instance.Info(Tag, "  NOTE: ConnectionId is null when SkipNegotiation=true — this is expected");
            AppLog.Instance.Info(Tag, $"  Registered {_listeningMethods.Length} method handlers");
        }
        catch (Exception ex)
        {
            SetState("Error");
            AppLog.Instance.Error(Tag, "Connection failed", ex);
            throw;
        }
    }

    /// <summary>Stops the hub and resets to Disconnected.
    ///
    /// <para>Must not throw: this runs on session-ending paths, where a thrown
    /// exception would abort the cleanup that follows it.</para>
    ///
    /// <para>The <c>finally</c> is load-bearing: a failed StopAsync must not leave
    /// the hub in place, otherwise the next ConnectAsync would find a dead
    /// connection.</para>
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_hub is null) return;
        _stoppingDeliberately = true;
        try
        {
            AppLog.Instance.Info(Tag, "Disconnecting...");
            // StopAsync raises Closed without an error. The flag set above makes ClosedState
            // return Disconnected.
            await _hub.StopAsync();
        }
        catch (Exception ex)
        {
            // Deliberately swallowed — see the method doc.
            AppLog.Instance.Error(Tag, "Disconnect error", ex);
        }
        finally
        {
            await CleanupHub();
            SetState("Disconnected");
            // Cleared last, after the handlers are detached, so no Closed from this hub can read
            // it as false.
            _stoppingDeliberately = false;
            AppLog.Instance.Info(Tag, "Disconnected");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        // Without this, Instance would keep handing out this disposed service.
        _instance = null;
    }

    // --- Notification handling -----------------------------------------

    private void OnNotificationReceived(string methodName, string json)
    {
        try
        {
            AppLog.Instance.Info(Tag, $"Received on '{methodName}': {Truncate(json, 120)}");
            var payload = JsonSerializer.Deserialize<NotificationPayload>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (payload is null)
            {
                AppLog.Instance.Warn(Tag, $"Received null payload: {Truncate(json, 200)}");
                return;
            }
            // Set before the tenant check and the stored copy, so both the stored copy and
            // subscribers carry it.
            payload.ReceivedAt = DateTimeOffset.Now;
            // A payload without a TenantId, or any payload that arrives before a tenant is
            // recorded, is accepted. Only an explicit mismatch is dropped, compared
            // case-insensitively as in IsConnectedTo.
            if (!string.IsNullOrEmpty(payload.TenantId)
                && !string.IsNullOrEmpty(_tenantId)
                && !payload.TenantId.Equals(_tenantId, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Instance.Info(Tag, $"Ignored notification for tenant {payload.TenantId} (ours: {_tenantId})");
                return;
            }
            var logMsg = $"{payload.Method} [{payload.Severity}]{(payload.Silent ? " (silent)" : "")}";
            switch (payload.SeverityLevel)
            {
                case NotificationSeverity.Warning:
                    AppLog.Instance.Warn(Tag, logMsg);
                    break;
                case NotificationSeverity.Critical or NotificationSeverity.Error:
                    AppLog.Instance.Error(Tag, logMsg);
                    break;
                default:
                    AppLog.Instance.Info(Tag, logMsg);
                    break;
            }
            // Notifications and the events raised from InsertNotification are only touched on the
            // UI thread. Hub callbacks arrive on other threads and are posted over.
            if (Dispatcher.UIThread.CheckAccess())
                InsertNotification(payload);
            else
                Dispatcher.UIThread.Post(() => InsertNotification(payload));
        }
        catch (Exception ex)
        {
            // One unparseable message is logged and dropped here and goes no further.
            AppLog.Instance.Error(Tag, $"Failed to parse notification: {Truncate(json, 200)}", ex);
        }
    }

    /// <summary>
    /// Stores an incoming notification and tells subscribers.
    /// </summary>
    internal void InsertNotification(NotificationPayload payload)
    {
        // Counts every accepted message, including ones later trimmed from the list.
        TotalReceived++;
        Notifications.Insert(0, StoredForm(payload));

        // Index 0 is the newest, so trimming from the end drops the oldest. With 200 stored,
        // inserting a 201st causes exactly one removal.
        while (Notifications.Count > 200)
            Notifications.RemoveAt(Notifications.Count - 1);

        // Subscribers get the original payload with its bodies, not the stored copy.
        NotificationReceived?.Invoke(payload);
    }

    /// <summary>
    /// The form in which a notification is kept in the in-memory list.
    ///
    /// <para>A floorplan notification carries the rendered floorplan thumbnail in
    /// its <c>request</c> / <c>response</c> bodies; those are dropped before the
    /// notification is stored. Everything else is kept unchanged, and subscribers
    /// of NotificationReceived still get the original payload.</para>
    /// </summary>
    internal static NotificationPayload StoredForm(NotificationPayload payload)
    {
        // A floorplan payload whose bodies are both already null is returned as is, without a
        // copy.
        if (!string.Equals(payload.Category, "floorplan", StringComparison.OrdinalIgnoreCase)
            || (payload.Request is null && payload.Response is null))
        {
            return payload;
        }

        // A copy instead of a mutation, because the original still goes to NotificationReceived. A
        // property added to NotificationPayload must be added here too, or it is lost from stored
        // floorplan copies.
        return new NotificationPayload
        {
            TenantId = payload.TenantId,
            Category = payload.Category,
            Action = payload.Action,
            Title = payload.Title,
            Message = payload.Message,
            Silent = payload.Silent,
            UserId = payload.UserId,
            Severity = payload.Severity,
            Url = payload.Url,
            Method = payload.Method,
            Request = null,
            Response = null,
            EntityId = payload.EntityId,
            Timestamp = payload.Timestamp,
            ReceivedAt = payload.ReceivedAt

        };
    }

    /// <summary>
    /// What ConnectionState must become when the connection closes.
    ///
    /// Only a close without an error that this client asked for — DisconnectAsync
    /// sets the flag before StopAsync — is Disconnected; anything else is Error.
    /// </summary>
    internal static string ClosedState(Exception? error, bool stoppedByThisClient) =>
        error is not null || !stoppedByThisClient ? "Error" : "Disconnected";

    private Task OnClosed(Exception? ex)
    {
        if (ex is not null)
        {
            AppLog.Instance.Error(Tag, $"CONNECTION CLOSED with error: {ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException is not null)
                AppLog.Instance.Error(Tag, $"  Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        }
        else
        {
            AppLog.Instance.Info(Tag, "Connection closed (clean)");
        }
        var state = ClosedState(ex, _stoppingDeliberately);
        // Posted because Closed can fire off the UI thread. SetState and StateChanged then run on
        // the UI thread.
        Dispatcher.UIThread.Post(() => SetState(state));
        return Task.CompletedTask;
    }

    private Task OnReconnecting(Exception? ex)
    {
        if (ex is not null)
        {
            AppLog.Instance.Warn(Tag, $"RECONNECTING after error: {ex.GetType().Name}: {ex.Message}");
        }
        else
        {
            AppLog.Instance.Warn(Tag, "RECONNECTING (no error)...");
        }
        Dispatcher.UIThread.Post(() => SetState("Reconnecting"));
        return Task.CompletedTask;
    }

    private Task OnReconnected(string? connectionId)
    {
        AppLog.Instance.Info(Tag, $"Reconnected (connectionId={connectionId})");
        Dispatcher.UIThread.Post(() => SetState("Connected"));
        return Task.CompletedTask;
    }

    // --- Internals -----------------------------------------------------

    private void SetState(string state)
    {
        // No dedup: StateChanged fires even when the state is unchanged.
        ConnectionState = state;
        StateChanged?.Invoke(state);
    }

    private async Task CleanupHub()
    {
        // Clearing only in the successful path would leave a cached token behind
        // whenever DisconnectAsync() ran after OnClosed() or a partial
        // connection attempt.
        _pendingAccessToken = null;
        if (_hub is not null)
        {
            _hub.Closed -= OnClosed;
            _hub.Reconnecting -= OnReconnecting;
            _hub.Reconnected -= OnReconnected;
            // Handlers are detached first, so disposing the hub raises nothing into this service.
            await _hub.DisposeAsync();
            _hub = null;
        }
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "(empty)";
        // A 130-character string with max 120 becomes its first 120 characters plus "…".
        return s.Length <= max ? s : s[..max] + "…";
    }

    // Reconnect schedule: 0s, 2s, 5s, 10s, 30s, then stay at 30s, so a dead
    // host isn't hammered.
    private sealed class RetryPolicy : IRetryPolicy
    {
        private static readonly TimeSpan[] Delays =
        {
            TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
        };

        /// <summary>
        /// PreviousRetryCount 0 gives 0s, 1 gives 2s, 2 gives 5s, 3 gives 10s, and 4 or more gives
        /// 30s. It never returns null, so automatic reconnect never gives up by itself.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            Delays[Math.Min(retryContext.PreviousRetryCount, Delays.Length - 1)];
    }
}
