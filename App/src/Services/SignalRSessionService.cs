using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace App.Services;

/// <summary>
/// The seam through which the app drives its notification hub. It exists so
/// that the session lifecycle can be tested without a live connection.
/// </summary>
internal interface INotificationTransport
{
    Task ConnectAsync(
        string tenantId,
        string userId,
        Func<Task<string?>>? accessTokenProvider,
        CancellationToken ct = default);

    Task DisconnectAsync();

    /// <summary>True only when the transport is connected for exactly this
    /// organization.
    /// </summary>
    bool IsConnectedTo(string tenantId);
}

/// <summary>The production transport: the app's single shared hub connection.
/// </summary>
internal sealed class HubNotificationTransport : INotificationTransport
{
    public Task ConnectAsync(
        string tenantId,
        string userId,
        Func<Task<string?>>? accessTokenProvider,
        CancellationToken ct = default)
        => NotificationService.Instance.ConnectAsync(tenantId, userId, accessTokenProvider, ct);

    public Task DisconnectAsync()
        => NotificationService.Instance.DisconnectAsync();

    public bool IsConnectedTo(string tenantId)
        => NotificationService.Instance.IsConnectedTo(tenantId);
}

/// <summary>
/// Connects the notification hub for the signed-in user and keeps it that way.
///
/// THE INVARIANT: the hub serves the organization the signed-in user has right
/// now. The transport is shared and singular, so a hub left connected to one
/// tenant would keep delivering that organization's pushes after sign-out or an
/// organization switch. Sign-out therefore disconnects, and an organization
/// switch re-establishes the connection for the new organization.
/// </summary>
public sealed class NotificationSessionService
{
    /// <summary>
    /// Tests build their own instance with a fake transport through the internal constructor.
    /// </summary>
    public static NotificationSessionService Instance { get; } = new(new HubNotificationTransport());

    private const string Tag = "SignalR";

    // A single failed attempt must not leave the hub closed for the rest of the
    // session; retries are bounded so a failing device stops trying.
    private static readonly TimeSpan[] ConnectRetryDelays =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(30),
    };

    private readonly INotificationTransport _transport;
    /// <summary>
    /// Only one connect or disconnect sequence runs at a time. A newer call waits until the running
    /// one sees its cancelled token or a stale generation and exits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource _sessionCts = new();
    /// <summary>
    /// Bumped by every ConnectAsync, organization change and DisconnectAsync. A running
    /// ReconnectAsync stops as soon as it sees a number other than its own.
    /// </summary>
    private int _generation;
    private bool _installed;

    /// <summary>
    /// Replaceable so tests can run the retry schedule without real waits.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;
    internal Func<Exception, Task> ReportOffline { get; set; } = ReportNotificationsOfflineAsync;

    internal NotificationSessionService(INotificationTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// Subscribes to the session events that drive the hub. Does NOT start it:
    /// a connection is not wanted until somebody is signed in.
    /// </summary>
    public void Install()
    {
        // Repeat calls are ignored, so the handlers are never attached twice.
        if (_installed) return;
        _installed = true;
        AuthService.SessionEnded += OnSessionEnded;
        AuthService.Instance.OrganizationChanged += OnOrganizationChanged;
    }

    /// <summary>For tests only.</summary>
    internal void Uninstall()
    {
        if (!_installed) return;
        _installed = false;
        AuthService.SessionEnded -= OnSessionEnded;
        AuthService.Instance.OrganizationChanged -= OnOrganizationChanged;
    }

    /// <summary>
    /// Connects notifications for the given user, scoped to the organization
    /// the user has right now.
    /// </summary>
    public Task ConnectAsync(B2CUserInfo user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var token = BeginGeneration(out var generation);
        return ReconnectAsync(user.OrganizationId, user.UserId, generation, token);
    }

    private CancellationToken BeginGeneration(out int generation)
    {
        generation = Interlocked.Increment(ref _generation);
        var next = new CancellationTokenSource();
        // The new source is in place before the old one is cancelled, so a new caller never picks
        // up an already-cancelled source.
        var previous = Interlocked.Exchange(ref _sessionCts, next);
        previous.Cancel();
        return next.Token;
    }

    private void OnOrganizationChanged(object? sender, OrganizationChangedEventArgs args)
    {
        var user = AuthService.Instance.CurrentUser;
        // With nobody signed in there is nothing to reconnect for.
        if (user is null) return;
        AppLog.Instance.Info(Tag,
            $"Organization changed {args.PreviousOrganizationId} -> {args.CurrentOrganizationId} — reconnecting the hub, " +
            $"which is negotiated per organization and would otherwise keep serving the previous tenant.");
        var token = BeginGeneration(out var generation);
        _ = ReconnectAsync(args.CurrentOrganizationId, user.UserId, generation, token);
    }

    private void OnSessionEnded(bool revokeWatch)
    {
        // Sign-out and expiry. Fire-and-forget is deliberate: session teardown
        // must not be held up by a server that is already unreachable — and
        // DisconnectAsync never throws.
        _ = DisconnectAsync();
    }

    public async Task DisconnectAsync()
    {
        // Bumped and cancelled before waiting on the gate. A retry loop holding the gate then
        // leaves its delay at once instead of making this call wait.
        BeginGeneration(out _);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            SignalRRefreshService.Instance.Stop();
            await _transport.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // DisconnectAsync must never throw: this runs on every teardown
            // path, where an exception would abort the cleanup that follows.
            AppLog.Instance.Warn(Tag, $"Disconnect on session end failed — continuing: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ReconnectAsync(string tenantId, string userId, int generation, CancellationToken ct)
    {
        // Checked before the gate, so a call with nobody to connect for never queues behind a
        // running attempt.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(userId))
        {
            // Anonymous or mid-sign-out: there is nobody to connect for.
            AppLog.Instance.Warn(Tag, $"Not connecting: tenant={(string.IsNullOrWhiteSpace(tenantId) ? "(none)" : tenantId)}, " +
                                      $"user={(string.IsNullOrWhiteSpace(userId) ? "(none)" : userId)}.");
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var attempt = 1;
            while (true)
            {
                // Fresh volatile read on every loop: a sign-out (or another
                // organization choice) can land while we are awaiting a retry delay.
                if (Volatile.Read(ref _generation) != generation) return;
                // A hub already connected for this organization is kept as is.
                if (_transport.IsConnectedTo(tenantId))
                {
                    AppLog.Instance.Info(Tag, $"Already connected for tenant {tenantId} — keeping the connection.");
                    SignalRRefreshService.Instance.Start();
                    return;
                }
                try
                {
                    // A transport connected for another tenant is torn down inside ConnectAsync
                    // before the new one is negotiated.
                    await _transport.ConnectAsync(
                        tenantId,
                        userId,
                        async () =>
                        {
                            // The negotiate endpoint requires a token, so one is
                            // acquired (silently) before it is handed over.
                            await AuthService.Instance.AcquireTokenSilentAsync(default);
                            // This provider is also called again on every hub reconnect. If
                            // IdToken is null or empty, negotiate throws and the attempt counts as
                            // failed.
                            return AuthService.Instance.IdToken;
                        },
                        ct).ConfigureAwait(false);
                    SignalRRefreshService.Instance.Start();
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only this generation's cancellation ends the loop here. Other cancellations,
                    // such as the HTTP timeout, fall through to the retry branch.
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Instance.Error(Tag, $"Failed to connect notifications for tenant {tenantId} " +
                        $"(attempt {attempt} of {ConnectRetryDelays.Length + 1})", ex);
                    // Attempt 1 waits 2s, attempt 2 waits 8s, attempt 3 waits 30s, and a failed
                    // attempt 4 reports offline. That is four tries in all.
                    if (attempt > ConnectRetryDelays.Length)
                    {
                        // The banner is shown only if this is still the current generation, so a
                        // newer sign-in or switch never sees a stale offline message.
                        if (Volatile.Read(ref _generation) == generation)
                            await ReportOffline(ex).ConfigureAwait(false);
                        return;
                    }
                    try
                    {
                        await Delay(ConnectRetryDelays[attempt - 1], ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    // Stop retrying once nobody is signed in.
                    if (AuthService.Instance.CurrentUser is null) return;
                }
                // Reached only after a failed attempt and its delay. Success and every stop
                // condition return instead.
                attempt++;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task ReportNotificationsOfflineAsync(Exception ex)
    {
        // Shown on the UI thread. With no MainVm, nothing is shown.
        await Dispatcher.UIThread.InvokeAsync(() =>
            App.MainVm?.NotificationBanner.ShowConnectionFailure(ex.Message));
    }
}
