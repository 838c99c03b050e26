using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using App.Models;
using App.Services;

using Material.Icons;

namespace App.ViewModels;

/// <summary>
/// Drives the slim notification banner across the top of the app.
/// A push arrives as <see cref="NotificationPayload"/> — a <c>category</c> (the
/// module, e.g. <c>tickets</c>), an <c>entity_id</c> and an <c>action</c> (what
/// happened to it). One tap opens the page where that record lives
/// (<see cref="SignalRRefreshService"/>).
/// </summary>
public partial class NotificationBannerViewModel : ObservableObject
{
    /// <summary>
    /// How long an informational banner stays before clearing itself.
    /// </summary>
    private static readonly TimeSpan InfoDisplayTime = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Doubles as the fallback title in SeverityWord, so changing it changes the visible banner
    /// text as well as the log tag.
    /// </summary>
    const string Tag = "Notification";

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private MaterialIconKind _icon = MaterialIconKind.BellOutline;
    [ObservableProperty] private bool _isInfo;
    [ObservableProperty] private bool _isWarning;
    [ObservableProperty] private bool _isError;
    /// <summary>
    /// CanOpen and OpenLabel are computed, so they only refresh through these notifications.
    /// Category feeds both, EntityId feeds OpenLabel and PayloadAction feeds CanOpen.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanOpen), nameof(OpenLabel))] private string? _category;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OpenLabel))] private string? _entityId;

    /// Open is offered only when tapping it would land somewhere: a record delete
    /// has nothing to open, and neither has a category without a reachable page.
    /// <see cref="SignalRRefreshService"/> is the same authority the navigation
    /// itself asks, so this can never offer a tap that does nothing.
    public bool CanOpen => !IsDeleteAction(PayloadAction)
                           && SignalRRefreshService.HasPageFor(Category);

    /// <summary>
    /// What the banner's button says, as provided by
    /// <see cref="SignalRRefreshService"/>. A ticket with an id keeps its own
    /// label, "View Ticket".
    /// </summary>
    public string OpenLabel =>
        string.Equals(Category, "tickets", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(EntityId)
            ? "View Ticket"
            : SignalRRefreshService.OpenLabelFor(Category, EntityId);
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanOpen))] private string? _payloadAction;
    [ObservableProperty] private string? _actionStatus;

    /// <summary>
    /// True while the banner reports the server connection rather than a pushed
    /// operation.
    /// </summary>
    private bool _reportingConnection;

    /// <summary>
    /// Whether the connection has been up since it was last disconnected. A failure
    /// before the first connect is the app still starting; a failure after it is a
    /// connection the app has lost.
    /// </summary>
    private bool _hasConnected;

    private CancellationTokenSource? _autoDismiss;

    /// <summary>
    /// Bumped each time the banner takes new content, so an Open that finishes
    /// later can tell whether the banner still shows what it opened.
    /// </summary>
    private int _shownVersion;

    public NotificationBannerViewModel()
    {
        NotificationService.Instance.NotificationReceived += Show;
        NotificationService.Instance.StateChanged += OnConnectionStateChanged;
    }

    private void OnConnectionStateChanged(string state)
    {
        // ApplyConnectionState sets bound properties, so the change is posted to the UI thread
        // instead of running on the raising thread.
        Dispatcher.UIThread.Post(() => ApplyConnectionState(state));
    }

    /// <summary>
    /// Maps a connection change onto the banner. Public so the presentation is
    /// testable without a hub.
    /// </summary>
    public void ApplyConnectionState(string state)
    {
        // Any state not listed here is ignored and leaves the banner unchanged.
        switch (state)
        {
            case "Connected":
                _hasConnected = true;
                // A report that the connection is back is itself stale once it
                // is, so it clears the same way a delivered notice does.
                if (_reportingConnection)
                    Dismiss();
                break;

            case "Reconnecting":
                if (_hasConnected)
                    ShowConnectionReport(NotificationSeverity.Warning,
                        "Live updates interrupted",
                        "Reconnecting to the server — this session receives no real-time updates until it succeeds.");
                break;

            case "Error":
                // A failure before the first connect is the app still starting
                // and is not reported here.
                if (_hasConnected)
                    ShowConnectionFailure("the connection to the server was lost");
                break;

            // Resetting this means a later Reconnecting or Error is treated like startup and not
            // reported until Connected is seen again.
            case "Disconnected":
                _hasConnected = false;
                if (_reportingConnection)
                    Dismiss();
                break;
        }
    }

    public void Show(NotificationPayload payload)
    {
        // A silent payload leaves whatever the banner currently shows untouched.
        if (payload.Silent)
            return;

        // A fresh notification owns the banner: whatever connection report it
        // holds must not survive into it.
        _reportingConnection = false;
        _shownVersion++;

        ApplySeverity(payload.SeverityLevel);

        // Fallback order is the payload title, then the category humanized (tickets → Tickets),
        // then the severity word.
        Title = !string.IsNullOrWhiteSpace(payload.Title)
            ? payload.Title!
            : string.IsNullOrWhiteSpace(payload.Category)
                ? SeverityWord(payload.SeverityLevel)
                : Humanize(payload.Category);

        Message = !string.IsNullOrWhiteSpace(payload.Message)
            ? payload.Message!
            : Humanize(payload.Action);

        Category = payload.Category;
        EntityId = payload.EntityId;
        PayloadAction = payload.Action;
        ActionStatus = null;
        IsOpen = true;

        // Logs only a category that has no page; deletes and category-less notices are expected to
        // have no Open.
        if (!CanOpen && !IsDeleteAction(PayloadAction) && !string.IsNullOrWhiteSpace(payload.Category))
        {
            AppLog.Instance.Warn(Tag,
                $"No page this organization can open for '{payload.Category}' (entity {payload.EntityId})");
        }

        // Only an informational notice clears itself; everything at Warning or
        // above stays up until dismissed.
        RestartAutoDismiss(payload.SeverityLevel == NotificationSeverity.Info);
    }

    /// <summary>
    /// Reports that the session has lost its live updates. Public so the app's
    /// own failures go through the same banner a server push uses.
    /// </summary>
    public void ShowConnectionFailure(string detail)
    {
        ShowConnectionReport(NotificationSeverity.Error,
            "Live updates are off",
            $"This session will not receive real-time updates — {detail}");
    }

    private void ShowConnectionReport(NotificationSeverity severity, string title, string message)
    {
        // This flag lets a later Connected or Disconnected clear this report, but not a
        // notification shown after it.
        _reportingConnection = true;
        _shownVersion++;
        ApplySeverity(severity);

        Title = title;
        Message = message;
        Category = null;
        EntityId = null;
        PayloadAction = null;
        ActionStatus = null;
        IsOpen = true;

        // Connection reports never time out; they stay until the state changes or the user
        // dismisses.
        RestartAutoDismiss(false);
    }

    /// <summary>
    /// Opens the page for the notification's category with whatever entity the
    /// notice carried.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsync()
    {
        // Stops an Info banner clearing itself mid-navigation, which would also wipe any
        // ActionStatus set below before the user sees it.
        CancelAutoDismiss();

        // Captured before the await because a Dismiss or a newer Show during navigation would null
        // or replace these, and the log lines must name what was actually opened.
        var category = Category;
        var entityId = EntityId;
        var shownVersion = _shownVersion;

        try
        {
            var outcome = await SignalRRefreshService.OpenNotificationAsync(category, entityId);
            // A newer notice took the banner during navigation; it is left as shown.
            if (shownVersion != _shownVersion)
                return;
            switch (outcome)
            {
                case NotificationOpenOutcome.PageOpened:
                    Dismiss();
                    break;
                case NotificationOpenOutcome.RecordOpened:
                    Dismiss();
                    break;

                case NotificationOpenOutcome.Held:
                    // Kept up deliberately.
                    break;

                case NotificationOpenOutcome.RecordMissing:
                    AppLog.Instance.Warn(Tag,
                        $"Opened '{category}' without entity {entityId} — its page does not hold that record");
                    // The banner stays up with this status; nothing clears it except Dismiss or
                    // the next Show.
                    ActionStatus = "Opened the page — what this is about is not in its list.";
                    break;

                default:
                    AppLog.Instance.Warn(Tag, $"No page for '{category}' (entity {entityId}) — nothing opened");
                    ActionStatus = "Nothing to open for " + Humanize(category);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(Tag, $"Failed to open the page for '{category}' (entity {entityId})", ex);
            if (shownVersion == _shownVersion)
                ActionStatus = "Couldn't open " + Humanize(category);
        }
    }

    /// <summary>
    /// Takes the notification off the banner.
    /// </summary>
    [RelayCommand]
    private void Dismiss()
    {
        CancelAutoDismiss();
        // Title, Message and the severity lanes are left as they were; only what drives Open and
        // the status is cleared.
        IsOpen = false;
        Category = null;
        EntityId = null;
        PayloadAction = null;
        ActionStatus = null;
    }

    /// <summary>
    /// Maps a server severity onto the banner's three lanes and its icon. Anything
    /// unrecognised gets the plain bell icon.
    /// </summary>
    private void ApplySeverity(NotificationSeverity severity)
    {
        // An unrecognised severity sets all three lanes false.
        IsInfo = severity == NotificationSeverity.Info;
        IsWarning = severity == NotificationSeverity.Warning;
        IsError = severity == NotificationSeverity.Error
                  || severity == NotificationSeverity.Alarm;

        Icon = severity switch
        {
            NotificationSeverity.Alarm => MaterialIconKind.AlertOctagon,
            NotificationSeverity.Error => MaterialIconKind.AlertCircle,
            NotificationSeverity.Warning => MaterialIconKind.Alert,
            _ => MaterialIconKind.BellOutline
        };
    }

    /// <summary>
    /// The kicker above a banner that carries no title of its own — the
    /// severity's name, or "Notification" for anything below Warning.
    /// </summary>
    private static string SeverityWord(NotificationSeverity severity) => severity switch
    {
        NotificationSeverity.Alarm => "Alarm",
        NotificationSeverity.Error => "Error",
        NotificationSeverity.Warning => "Warning",
        _ => Tag
    };

    /// <summary>
    /// There is no page to open for a record that no longer exists, so on a
    /// banner a delete only announces and clears.
    /// </summary>
    private static bool IsDeleteAction(string? action) =>
        string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase)
        || string.Equals(action, "deleted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Capitalises the first letter and splits camelCase. For example, "entityUpdated" becomes
    /// "Entity updated". Other characters such as underscores pass through unchanged. Null or
    /// whitespace gives "".
    /// </summary>
    private static string Humanize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new StringBuilder(value.Length + 4);
        sb.Append(char.ToUpperInvariant(value[0]));
        for (int i = 1; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsUpper(c))
            {
                sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private void RestartAutoDismiss(bool clearsItself)
    {
        CancelAutoDismiss();

        if (!clearsItself) return;

        _autoDismiss = new CancellationTokenSource();
        // This call is not awaited. Cancelling _autoDismiss is the only way to stop the pending
        // dismiss.
        DismissAfterDelayAsync(_autoDismiss.Token);
    }

    private async Task DismissAfterDelayAsync(CancellationToken token)
    {
        try
        {
            // On cancellation the method returns, so a superseded timer never closes a newer
            // notification.
            await Task.Delay(InfoDisplayTime, token);
        }
        catch (OperationCanceledException)
        {
            // Replaced by another notification or by the user — nothing to do.
            return;
        }

        Dismiss();
    }

    private void CancelAutoDismiss()
    {
        // Cancel comes before Dispose so the pending delay ends. Nulling the field makes a second
        // call a no-op.
        _autoDismiss?.Cancel();
        _autoDismiss?.Dispose();
        _autoDismiss = null;
    }
}
