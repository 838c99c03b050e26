/*
 * Backs a ticket detail page by holding one TicketItem and exposing status flags derived from its
 * State, plus commands that change that state, delete the ticket after a two-step confirmation,
 * post comments and manage attachments. The host must call LoadDetailsAsync to fill Comments,
 * Attachments and the resolved name fields, which show "—" and empty lists until then. Status
 * changes, deletion and the permission check go through TicketOperations, while loading, comments
 * and attachments go through ApiService.Instance. Each operation sets its own busy flag and clears
 * or sets a matching error string for the view to bind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

public partial class TicketDetailViewModel : ObservableObject, IRoutable, IHeaderActionHost
{
    /// <summary>
    /// Ticket is replaced as a whole rather than edited in place, and these attributes raise
    /// notifications for every derived property, so assigning a new record refreshes all status
    /// bindings at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsResolved))]
    [NotifyPropertyChangedFor(nameof(IsClosed))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusColor))]
    [NotifyPropertyChangedFor(nameof(DeleteTicketPrompt))]
    private TicketItem _ticket;

    [ObservableProperty]
    private bool _isLoadingDetails;

    [ObservableProperty]
    private bool _isPostingComment;

    [ObservableProperty]
    private bool _isUploadingAttachment;

    /// <summary>
    /// Shared by comment posting, uploading and downloading; each clears it when it starts, so only
    /// the latest failure is shown.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _isUpdatingStatus;

    [ObservableProperty]
    private string _statusUpdateError;

    [ObservableProperty]
    private bool _isConfirmingDeleteTicket;

    [ObservableProperty]
    private bool _isDeletingTicket;

    [ObservableProperty]
    private string _deleteTicketError;

    /// <summary>
    /// Never null, because the constructor throws when no operations object is given.
    /// </summary>
    private readonly TicketOperations _ticketOperations;
    /// <summary>
    /// Optional; invoked only after a delete that returned true.
    /// </summary>
    private readonly Action _onDeleted;
    /// <summary>
    /// Kept so OnIsDeletingTicketChanged can reach the button; stays null when the user cannot
    /// manage tickets.
    /// </summary>
    private HeaderAction _headerDeleteAction;
    /// <summary>
    /// Built on the first read of HeaderActions and reused afterwards.
    /// </summary>
    private IReadOnlyList<HeaderAction> _headerActions;

    // Convenience computed properties
    public bool IsNew => string.Equals(Ticket?.State, "New", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(Ticket?.State);
    /// <summary>
    /// Unlike IsNew, which also counts a null or empty State, these match only their own word,
    /// ignoring case.
    /// </summary>
    public bool IsActive => string.Equals(Ticket?.State, "Active", StringComparison.OrdinalIgnoreCase);
    public bool IsResolved => string.Equals(Ticket?.State, "Resolved", StringComparison.OrdinalIgnoreCase);
    public bool IsClosed => string.Equals(Ticket?.State, "Closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Queried on every read; nothing in this class raises a change notification for it.
    /// </summary>
    public bool CanManageTickets => _ticketOperations.CanManageTickets();

    public string DeleteTicketPrompt => $"Delete “{Ticket.Title}”? This cannot be undone.";

    /// <summary>
    /// Because the list is cached, CanManageTickets is consulted only once here, so a later
    /// permission change does not add or remove the delete button.
    /// </summary>
    public IReadOnlyList<HeaderAction> HeaderActions =>
        _headerActions ??= BuildHeaderActions();

    /// <summary>
    /// Ordinal comparison, so a requested state must match case exactly: "active" is rejected even
    /// though IsActive would accept it.
    /// </summary>
    private static readonly HashSet<string> ValidTicketStates = new(StringComparer.Ordinal)
    {
        "New", "Active", "Resolved", "Closed"
    };

    [RelayCommand]
    private async Task ChangeTicketStateAsync(string newState)
    {
        // Silently ignores calls while an update is pending, without permission, for a ticket with
        // no Id, for an unknown state or for the current state; StatusUpdateError is not set in
        // these cases.
        if (IsUpdatingStatus || !CanManageTickets || Ticket.Id == null ||
            newState == null || !ValidTicketStates.Contains(newState) ||
            string.Equals(Ticket.State, newState, StringComparison.Ordinal))
        {
            return;
        }

        // Captured before the await so the log message names the ticket that was actually sent.
        int ticketId = Ticket.Id.Value;
        IsUpdatingStatus = true;
        StatusUpdateError = null;

        try
        {
            // Ticket is assigned only after the update call returns, so on failure the page keeps
            // showing the old state.
            var updated = Ticket with { State = newState };
            await _ticketOperations.UpdateTicketAsync(ticketId, updated);
            Ticket = updated;
        }
        catch (Exception ex)
        {
            MapDebug.Log($"[TicketDetailVM] Failed to update ticket {ticketId} state: {ex.Message}");
            StatusUpdateError = "Could not update ticket status. Please try again.";
        }
        finally
        {
            IsUpdatingStatus = false;
        }
    }

    /// <summary>
    /// First step of deletion: it only opens the confirmation, which ConfirmDeleteTicketAsync
    /// requires before it acts.
    /// </summary>
    [RelayCommand]
    private void AskDeleteTicket()
    {
        if (!CanManageTickets || Ticket.Id == null)
        {
            return;
        }

        DeleteTicketError = null;
        IsConfirmingDeleteTicket = true;
    }

    [RelayCommand]
    private void CancelDeleteTicket()
    {
        // While a delete is in flight the confirmation cannot be dismissed, so its outcome stays
        // visible.
        if (IsDeletingTicket)
        {
            return;
        }

        IsConfirmingDeleteTicket = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteTicketAsync()
    {
        if (!IsConfirmingDeleteTicket || !CanManageTickets || Ticket.Id == null)
        {
            return;
        }

        IsDeletingTicket = true;
        DeleteTicketError = null;
        // Stays false when DeleteTicketAsync throws, so the check below covers both an exception
        // and a false result.
        bool deleted = false;

        try
        {
            deleted = await _ticketOperations.DeleteTicketAsync(Ticket.Id.Value);
        }
        catch (Exception ex)
        {
            MapDebug.Log("[TicketDetailVM] Failed to delete ticket: " + ex.Message);
            DeleteTicketError = "Could not delete ticket.";
        }
        finally
        {
            IsDeletingTicket = false;
        }

        // The confirmation stays open on failure, letting the user retry or cancel.
        if (!deleted)
        {
            DeleteTicketError = "Could not delete ticket.";
            return;
        }

        IsConfirmingDeleteTicket = false;
        // Wrapped separately so a failure in the callback after a successful delete is only logged
        // and not shown as a delete error.
        try
        {
            _onDeleted?.Invoke();
        }
        catch (Exception ex)
        {
            MapDebug.Log("[TicketDetailVM] Deleted ticket but navigation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Called by the generated IsDeletingTicket setter; mirrors the busy state onto the header
    /// button when that button exists.
    /// </summary>
    partial void OnIsDeletingTicketChanged(bool value)
    {
        if (_headerDeleteAction is not null)
        {
            _headerDeleteAction.IsBusy = value;
        }
    }

    private IReadOnlyList<HeaderAction> BuildHeaderActions()
    {
        // Without permission no button is created and _headerDeleteAction stays null.
        if (!CanManageTickets)
        {
            return Array.Empty<HeaderAction>();
        }

        // The button runs AskDeleteTicketCommand, so it opens the confirmation rather than
        // deleting directly.
        _headerDeleteAction = new HeaderAction(MaterialIconKind.Delete, "Delete", AskDeleteTicketCommand)
        {
            IsDestructive = true,
        };

        return new[] { _headerDeleteAction };
    }

    /// <summary>
    /// Falls back to "New" only for a null Ticket or null State; an empty State yields empty text.
    /// </summary>
    public string StatusText => Ticket?.State ?? "New";
    /// <summary>
    /// Matched exactly and case-sensitively: "Resolved", lower-case names and any other value all
    /// get the same color as "New".
    /// </summary>
    public string StatusColor => StatusText switch
    {
        "New"    => "#3B82F6",
        "Active" => "#F59E0B",
        "Closed" => "#6B7280",
        _        => "#3B82F6"
    };

    /// <summary>
    /// Uses the production operations and navigates back once the ticket is deleted.
    /// </summary>
    public TicketDetailViewModel(TicketItem ticket)
        : this(ticket, TicketOperations.Production,
            () => NavigationService.Instance.GoBack())
    {
    }

    public RouteInfo Route { get; } = new RouteInfo(
        "ticketDetail",
        "tickets",
        PageType.EntityDetail,
        HeaderMode.InApp,
        title: "Ticket Detail");

    /// <summary>
    /// Lets the caller supply its own operations and deletion callback; operations is required,
    /// onDeleted may be null.
    /// </summary>
    internal TicketDetailViewModel(
        TicketItem ticket,
        TicketOperations operations,
        Action onDeleted = null)
    {
        _ticket = ticket;
        _ticketOperations = operations ?? throw new ArgumentNullException(nameof(operations));
        _onDeleted = onDeleted;

        // HasComments and HasAttachments are computed from Count, so these handlers raise their
        // notifications on every collection change.
        Comments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasComments));
        Attachments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAttachments));
    }

    // Comment
    [ObservableProperty]
    private string _newCommentText = "";

    // Collections
    public ObservableCollection<TicketComment> Comments { get; } = new();
    public ObservableCollection<TicketAttachment> Attachments { get; } = new();

    // Convenience
    public bool HasComments => Comments.Count > 0;
    public bool HasAttachments => Attachments.Count > 0;

    // Resolved detail fields (populated after LoadDetailsAsync)
    [ObservableProperty]
    private string _organizationName = "—";

    [ObservableProperty]
    private string _storeName = "—";

    [ObservableProperty]
    private string _zoneName = "—";

    [ObservableProperty]
    private string _deviceName = "—";

    [ObservableProperty]
    private string _deviceType = "—";

    [ObservableProperty]
    private string _resolvedProduct = "—";

    /// <summary>
    /// Loads comments, attachments, and resolved org/store/device names in parallel.
    /// </summary>
    public async Task LoadDetailsAsync()
    {
        // A ticket without an Id loads nothing and never sets IsLoadingDetails.
        if (Ticket.Id == null) return;
        IsLoadingDetails = true;

        try
        {
            /* ── Fire all network calls in parallel ──────────────────────── */
            var commentsTask    = ApiService.Instance.GetTicketCommentsAsync(Ticket.Id.Value);
            var attachmentsTask = ApiService.Instance.GetTicketAttachmentsAsync(Ticket.Id.Value);
            var orgsTask        = ApiService.Instance.GetOrganizationsAsync();
            var storesTask      = ApiService.Instance.GetStoresAsync();

            // Device fetch requires DeviceId to be present
            Task<DeviceRecord> deviceTask = null;
            if (!string.IsNullOrWhiteSpace(Ticket.DeviceId))
                deviceTask = ApiService.Instance.GetDeviceAsync(Ticket.DeviceId);

            // If any task faults, WhenAll throws and the catch skips every step below, so no
            // partial results are applied; Task.CompletedTask fills the slot when there is no
            // device to fetch, since WhenAll rejects null entries.
            await Task.WhenAll(commentsTask, attachmentsTask, orgsTask, storesTask,
                               deviceTask ?? Task.CompletedTask);

            /* ── Comments ─────────────────────────────────────────────────── */
            Comments.Clear();
            // Result does not block here because WhenAll has already completed these tasks;
            // comments are shown newest first.
            foreach (var c in commentsTask.Result.OrderByDescending(c => c.CreatedDate))
                Comments.Add(c);

            /* ── Attachments ──────────────────────────────────────────────── */
            Attachments.Clear();
            foreach (var a in attachmentsTask.Result)
                Attachments.Add(a);

            /* ── Resolve organization name ────────────────────────────────── */
            var org  = orgsTask.Result?.FirstOrDefault(o =>
                           string.Equals(o.Id, Ticket.OrganizationId, StringComparison.OrdinalIgnoreCase));
            // Falls back from the matched name to the raw id, then to "—"; for example,
            // OrganizationId "org-7" with no matching organization shows "org-7".
            OrganizationName = org?.Name ?? Ticket.OrganizationId ?? "—";

            /* ── Resolve store name ───────────────────────────────────────── */
            var store = storesTask.Result?.FirstOrDefault(s =>
                           string.Equals(s.Id, Ticket.StoreId, StringComparison.OrdinalIgnoreCase));
            StoreName = store?.Name ?? Ticket.StoreId ?? "—";

            /* ── Resolve zone name (requires a store-specific call) ───────── */
            if (!string.IsNullOrWhiteSpace(Ticket.ZoneId) && !string.IsNullOrWhiteSpace(Ticket.StoreId))
            {
                // Runs after the parallel calls because it needs the store id, and has its own
                // catch so a zone failure shows the raw ZoneId without aborting the rest.
                try
                {
                    var zones = await ApiService.Instance.GetZonesAsync(Ticket.StoreId);
                    var zone  = zones?.FirstOrDefault(z =>
                                    string.Equals(z.Id, Ticket.ZoneId, StringComparison.OrdinalIgnoreCase));
                    ZoneName = zone?.Name ?? Ticket.ZoneId;
                }
                catch
                {
                    ZoneName = Ticket.ZoneId;
                }
            }
            else
            {
                ZoneName = "—";
            }

            /* ── Resolve device detail ────────────────────────────────────── */
            var device = deviceTask?.Result;
            // device is null when the ticket has no DeviceId, because deviceTask was never
            // created.
            if (device is not null)
            {
                DeviceName  = device.DeviceName ?? Ticket.DeviceId ?? "—";
                DeviceType  = device.DisplayDeviceType;
                // The ticket's own Product takes precedence, then the device's Product, then the
                // device's DeviceType.
                ResolvedProduct = !string.IsNullOrWhiteSpace(Ticket.Product)
                    ? Ticket.Product
                    : (device.Product ?? device.DeviceType ?? "—");
            }
            else
            {
                DeviceName      = Ticket.DeviceId ?? "—";
                DeviceType      = "—";
                ResolvedProduct = Ticket.Product ?? "—";
            }
        }
        catch (Exception ex)
        {
            // Load failures are only written to the console; ErrorMessage is not set, so fields
            // keep their earlier values.
            Console.WriteLine($"[TicketDetailVM] Failed to load details: {ex.Message}");
        }
        finally
        {
            IsLoadingDetails = false;
        }
    }

    /// <summary>Posts the current comment and appends it to the list on success.</summary>
    [RelayCommand]
    private async Task PostCommentAsync()
    {
        // Whitespace-only text is ignored; the text is trimmed before sending.
        if (string.IsNullOrWhiteSpace(NewCommentText) || Ticket.Id == null) return;
        IsPostingComment = true;
        ErrorMessage     = null;
        try
        {
            var comment = await ApiService.Instance.AddTicketCommentAsync(Ticket.Id.Value, NewCommentText.Trim());
            // Inserted at the top to keep the newest-first order used by LoadDetailsAsync.
            Comments.Insert(0, comment);
            // Cleared only on success, so failed text stays in the box for a retry.
            NewCommentText = "";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to post comment: {ex.Message}";
        }
        finally
        {
            IsPostingComment = false;
        }
    }

    /// <summary>
    /// Uploads a file attachment for this ticket.
    /// </summary>
    public async Task UploadAttachmentAsync(string fileName, byte[] fileBytes)
    {
        if (Ticket.Id == null) return;
        IsUploadingAttachment = true;
        ErrorMessage          = null;
        try
        {
            var attachment = await ApiService.Instance.UploadTicketAttachmentAsync(
                Ticket.Id.Value, fileName, fileBytes);
            // Appended at the end, matching the order in which LoadDetailsAsync lists attachments.
            Attachments.Add(attachment);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to upload attachment: {ex.Message}";
        }
        finally
        {
            IsUploadingAttachment = false;
        }
    }

    /// <summary>Downloads an attachment and returns the local temp file path.</summary>
    public async Task<string> DownloadAttachmentAsync(TicketAttachment attachment)
    {
        ErrorMessage = null;
        try
        {
            var url = attachment.Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                ErrorMessage = "Attachment URL is not available.";
                return null;
            }

            // All downloads go to one TicketAttachments folder under the system temp path.
            var tempDir = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TicketAttachments"));
            // Ending the base with a separator makes the StartsWith check below reject sibling
            // folders such as "TicketAttachmentsX".
            var baseDir = tempDir.EndsWith(System.IO.Path.DirectorySeparatorChar)
                ? tempDir
                : tempDir + System.IO.Path.DirectorySeparatorChar;

            // GetFileName drops directory parts, so "../../x.txt" becomes "x.txt"; a null FileName
            // becomes empty and is rejected below.
            var fileName = System.IO.Path.GetFileName(attachment.FileName ?? string.Empty);
            var filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, fileName));
            // Rejects empty, "." and ".." names and any resolved path that falls outside the base
            // folder.
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." ||
                !filePath.StartsWith(baseDir, StringComparison.Ordinal))
            {
                ErrorMessage = "Attachment file name is not valid.";
                return null;
            }

            // A new client is created for each download and disposed when the method ends.
            using var httpClient = new System.Net.Http.HttpClient(new BackendRedirectHandler());
            var bytes = await httpClient.GetByteArrayAsync(url);

            // The folder is created only after the download succeeds; CreateDirectory does nothing
            // if it already exists.
            System.IO.Directory.CreateDirectory(tempDir);

            // A file with the same name from an earlier download is overwritten.
            await System.IO.File.WriteAllBytesAsync(filePath, bytes);

            // Callers get the full path on success, or null with ErrorMessage set on any failure.
            return filePath;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to download attachment: {ex.Message}";
            return null;
        }
    }
}
