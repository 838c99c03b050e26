/*
 * Drives a debug screen that mirrors app-wide singletons: the app log, API console, notification
 * service and wearable log, plus the auth and work-status services. LoadAsync snapshots counters
 * and formatted text from them, then subscribes six handlers that keep those values current as
 * entries arrive and connection states change. Cleanup removes the same six handlers, so each
 * LoadAsync call needs a matching Cleanup, or handlers stack up and the singletons keep this
 * instance reachable. Generated selection hooks rebuild the detail panes, and relay commands clear
 * logs, request watch pairing or copy text to the clipboard, reporting through StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;

namespace App.ViewModels
{
    public partial class DebugLogViewModel : ObservableObject
    {
        /// <summary>
        /// These read the singleton on every access, so the collections bound here are the
        /// services' own collections, not copies.
        /// </summary>
        public AppLog Log => AppLog.Instance;
        public ApiConsole Console => ApiConsole.Instance;
        public NotificationService Notifications => NotificationService.Instance;
        public ObservableCollection<NotificationPayload> NotificationItems => NotificationService.Instance.Notifications;
        public WearableLog Wearable => WearableLog.Instance;
        public ObservableCollection<WearableLogEntry> WearableItems => WearableLog.Instance.Entries;

        /// <summary>
        /// Counts and states are snapshots refreshed only by LoadAsync and the event handlers;
        /// nothing else binds them to their sources.
        /// </summary>
        [ObservableProperty] string statusMessage = "";
        [ObservableProperty] int entryCount = 0;
        [ObservableProperty] int apiEntryCount = 0;
        [ObservableProperty] int signalRCount = 0;
        [ObservableProperty] string signalRState = "Disconnected";
        [ObservableProperty] string filterText = "";
        /// <summary>
        /// Setting this runs the generated OnSelectedApiEntryChanged hook, which fills RequestJson
        /// and ResponseJson.
        /// </summary>
        [ObservableProperty] ApiConsoleEntry? selectedApiEntry;
        [ObservableProperty] string requestJson = "";
        [ObservableProperty] string responseJson = "";
        [ObservableProperty] NotificationPayload? selectedNotification;
        [ObservableProperty] string notificationDetailJson = "";
        [ObservableProperty] string connectionParamsText = "";

        /// <summary>
        /// Session fields change only through RefreshSession, which runs at load and from
        /// RefreshSessionInfoCommand; no event updates them.
        /// </summary>
        [ObservableProperty] string sessionUserId = "";
        [ObservableProperty] string sessionOrganizationId = "";
        [ObservableProperty] string sessionIdentityProvider = "";
        [ObservableProperty] string sessionTokenExpires = "";
        [ObservableProperty] string sessionWorkStatus = "";

        [ObservableProperty] int wearableCount = 0;
        [ObservableProperty] string wearableState = "Unknown";
        [ObservableProperty] WearableLogEntry? selectedWearableEntry;
        [ObservableProperty] string wearableDetailText = "";
        [ObservableProperty] string wearableParamsText = "";

        /// <summary>
        /// Completes synchronously; the Task return only fits an async load pattern. Values are
        /// seeded before subscribing, and a second call without Cleanup attaches every handler
        /// twice.
        /// </summary>
        public Task LoadAsync()
        {
            EntryCount = Log.Entries.Count;
            ApiEntryCount = Console.Entries.Count;
            SignalRCount = NotificationService.Instance.TotalReceived;
            SignalRState = NotificationService.Instance.ConnectionState;
            WearableCount = Wearable.Entries.Count;
            WearableState = Wearable.ConnectionState;
            RefreshConnectionParams();
            RefreshWearableParams();
            RefreshSession();
            Log.EntryAdded += OnEntryAdded;
            Console.EntryAdded += OnApiEntryAdded;
            NotificationService.Instance.StateChanged += OnSignalRConnectionStateChanged;
            NotificationService.Instance.NotificationReceived += OnNotificationReceived;
            Wearable.EntryAdded += OnWearableEntryAdded;
            Wearable.ConnectionStateChanged += OnWearableConnectionStateChanged;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rereads Count instead of incrementing, so one missed event cannot leave the number off
        /// for good.
        /// </summary>
        void OnEntryAdded()
        {
            EntryCount = Log.Entries.Count;
        }

        void OnApiEntryAdded()
        {
            ApiEntryCount = Console.Entries.Count;
        }

        /// <summary>
        /// A null selection blanks both panes, while a selected entry with a null body shows a
        /// placeholder; an empty-string body still shows as empty.
        /// </summary>
        partial void OnSelectedApiEntryChanged(ApiConsoleEntry? value)
        {
            if (value == null)
            {
                RequestJson = "";
                ResponseJson = "";
            }
            else
            {
                RequestJson = value.RequestBody ?? "(no request body)";
                ResponseJson = value.ResponseBody ?? "(no response body)";
            }
        }

        /// <summary>
        /// The Conn ID and State lines depend on the connection state, so the whole parameter block
        /// is rebuilt.
        /// </summary>
        void OnSignalRConnectionStateChanged(string state)
        {
            SignalRState = state;
            RefreshConnectionParams();
        }

        /// <summary>
        /// Rebuilds the whole block on each call. For Conn ID, a null ConnectionId with state
        /// exactly "Connected" shows the n/a note, and a null ID in any other state shows "(not
        /// connected)". The Transport and Auth lines are fixed text, not read from the service.
        /// </summary>
        void RefreshConnectionParams()
        {
            var ns = NotificationService.Instance;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Endpoint:    {ns.Endpoint}");
            sb.AppendLine($"Hub:         {ns.Hub}");
            sb.AppendLine($"Client URL:  {ns.ClientUrl}");
            sb.AppendLine($"Tenant:      {ns.TenantId ?? "(not set)"}");
            sb.AppendLine($"User:        {ns.UserId ?? "(not set)"}");
            sb.AppendLine($"Conn ID:     {ns.ConnectionId ?? (ns.ConnectionState == "Connected" ? "(n/a — SkipNegotiation)" : "(not connected)")}");
            sb.AppendLine($"State:       {ns.ConnectionState}");
            sb.AppendLine($"Listening:   {string.Join(", ", ns.ListeningMethods)}");
            sb.AppendLine($"Transport:   WebSockets (SkipNegotiation)");
            sb.AppendLine($"Auth:        backend negotiate (POST /api/signalr/negotiate)");
            sb.AppendLine($"Received:    {ns.TotalReceived} messages");
            ConnectionParamsText = sb.ToString();
        }

        public void Cleanup()
        {
            Log.EntryAdded -= OnEntryAdded;
            Console.EntryAdded -= OnApiEntryAdded;
            NotificationService.Instance.StateChanged -= OnSignalRConnectionStateChanged;
            NotificationService.Instance.NotificationReceived -= OnNotificationReceived;
            Wearable.EntryAdded -= OnWearableEntryAdded;
            Wearable.ConnectionStateChanged -= OnWearableConnectionStateChanged;
        }

        /// <summary>
        /// Reads the service's running TotalReceived rather than counting payloads, so this matches
        /// the service total even after ClearNotifications zeroed the local count.
        /// </summary>
        void OnNotificationReceived(NotificationPayload payload)
        {
            SignalRCount = NotificationService.Instance.TotalReceived;
        }

        /// <summary>
        /// Sent and Received totals appear in the wearable parameter text, so each new entry
        /// rebuilds it as well as the count.
        /// </summary>
        void OnWearableEntryAdded()
        {
            WearableCount = Wearable.Entries.Count;
            RefreshWearableParams();
        }

        void OnWearableConnectionStateChanged(string state)
        {
            WearableState = state;
            RefreshWearableParams();
        }

        /// <summary>
        /// Shows indented JSON of the payload; if serialization throws, ToString is shown instead
        /// so the pane is never left stale.
        /// </summary>
        partial void OnSelectedNotificationChanged(NotificationPayload? value)
        {
            if (value == null)
            {
                NotificationDetailJson = "";
                return;
            }
            try
            {
                NotificationDetailJson = System.Text.Json.JsonSerializer.Serialize(value,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                NotificationDetailJson = value.ToString();
            }
        }

        /// <summary>
        /// Like RefreshConnectionParams, this rebuilds every line; the Transport line is fixed
        /// text.
        /// </summary>
        void RefreshWearableParams()
        {
            var wl = WearableLog.Instance;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Device:      {wl.DeviceName}");
            sb.AppendLine($"State:       {wl.ConnectionState}");
            sb.AppendLine($"Reachable:   {wl.IsReachable}");
            sb.AppendLine($"Sent:        {wl.TotalSent} messages");
            sb.AppendLine($"Received:    {wl.TotalReceived} messages");
            sb.AppendLine($"Transport:   WatchConnectivity");
            WearableParamsText = sb.ToString();
        }

        /// <summary>
        /// The timestamp is shown to milliseconds with its UTC offset, so entries from different
        /// zones can be lined up.
        /// </summary>
        partial void OnSelectedWearableEntryChanged(WearableLogEntry? value)
        {
            if (value == null)
            {
                WearableDetailText = "";
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Timestamp:   {value.Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}");
            sb.AppendLine($"Direction:   {value.DirectionLabel}");
            sb.AppendLine($"Type:        {value.MessageType}");
            sb.AppendLine($"Detail:      {value.Detail}");
            WearableDetailText = sb.ToString();
        }

        /// <summary>
        /// With no signed-in user, the user ID shows "(not signed in)" and the other fields are
        /// empty. The provider label is a fixed string whenever a user exists, and the expiry is
        /// converted to local time in the short "g" date-time format.
        /// </summary>
        void RefreshSession()
        {
            var user = AuthService.Instance.CurrentUser;
            SessionUserId = user?.UserId ?? "(not signed in)";
            SessionOrganizationId = user?.OrganizationId ?? "";
            SessionIdentityProvider = user != null ? "Azure AD B2C" : "";
            SessionTokenExpires = user?.ExpiresOn.ToLocalTime().ToString("g") ?? "";
            SessionWorkStatus = WorkStatusService.Instance.Current;
        }

        [RelayCommand]
        void RefreshSessionInfo() => RefreshSession();

        [RelayCommand]
        async Task CopyAllAsync()
        {
            var text = Log.Export();
            var clipboard = TopLevelHelper.GetClipboard();
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
                StatusMessage = $"Copied {Log.Entries.Count} entries to clipboard";
            }
            else
            {
                // Unlike the other copy commands, this one reports a missing clipboard and points
                // to the manual fallback.
                StatusMessage = "Clipboard not available — use the raw text expander below to select & copy";
            }
        }

        [RelayCommand]
        void ClearLog()
        {
            // EntryCount is reset directly rather than waiting for an event, since only EntryAdded
            // updates it.
            Log.Clear();
            EntryCount = 0;
            StatusMessage = "Log cleared";
        }

        [RelayCommand]
        void ClearApiConsole()
        {
            Console.Clear();
            ApiEntryCount = 0;
            // Clearing the selection runs the hook that blanks the request and response panes.
            SelectedApiEntry = null;
            StatusMessage = "API console cleared";
        }

        [RelayCommand]
        void ClearNotifications()
        {
            // This clears only the shared list. The service's TotalReceived is untouched, so the
            // next notification sets SignalRCount back to that total instead of 1.
            NotificationService.Instance.Notifications.Clear();
            SignalRCount = 0;
            SelectedNotification = null;
            StatusMessage = "Notifications cleared";
        }

        [RelayCommand]
        async Task CopyConnectionParamsAsync()
        {
            var clipboard = TopLevelHelper.GetClipboard();
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(ConnectionParamsText);
                StatusMessage = "Connection parameters copied to clipboard";
            }
        }

        [RelayCommand]
        void PairWatch()
        {
            // Only forwards the request; the status confirms it was sent, not that pairing
            // succeeded.
            WearableLog.Instance.RequestWatchPairing();
            StatusMessage = "Watch pairing requested";
        }

        [RelayCommand]
        void ClearWearableLog()
        {
            // After clearing, the parameter text is rebuilt so its totals show whatever the log
            // reports now.
            Wearable.Clear();
            WearableCount = 0;
            SelectedWearableEntry = null;
            RefreshWearableParams();
            StatusMessage = "Wearable log cleared";
        }

        [RelayCommand]
        async Task CopyWearableLogAsync()
        {
            var text = Wearable.Export();
            var clipboard = TopLevelHelper.GetClipboard();
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
                StatusMessage = $"Copied {Wearable.Entries.Count} wearable entries to clipboard";
            }
        }

        [RelayCommand]
        async Task CopyWearableParamsAsync()
        {
            var clipboard = TopLevelHelper.GetClipboard();
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(WearableParamsText);
                StatusMessage = "Wearable parameters copied to clipboard";
            }
        }
    }
}
