using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Helpers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class TaskDetailViewModel : ObservableObject, IRoutable, ISignalRPatchable, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Server payloads are mapped onto TaskItem through these options, so camelCase or differently
    /// cased property names still bind.
    /// </summary>
    private static readonly JsonSerializerOptions _patchJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private TaskItem _task;

    // Creating a previewed shift as a real task (virtual mode only).
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private string? _createError;

    /// <summary>
    /// The key includes the task id, so each task gets its own route.
    /// </summary>
    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }
    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

    public string CreatedByName => _task.CreatedByName ?? "";
    public string CreatedAt => _task.CreatedAt ?? "";
    public bool HasEvents => Events.Count > 0;
    public ObservableCollection<TaskEvent> Events { get; } = new();

    public bool IsShiftTask => _task.SourceShiftId != null;

    // A previewed rota shift that isn't a task yet — nothing is
    // persisted until the user adds it.
    public bool IsVirtual => _task.IsVirtualShiftTask;

    public TaskDetailViewModel(TaskItem task)
    {
        _task = task ?? throw new ArgumentNullException(nameof(task));

        // The coordinator must exist before the suspended load below, which depends on it.
        AutoSave = new AutoSaveCoordinator(this, "Tasks");

        Route = new RouteInfo(
            routeKey: $"taskDetail:{task.Id}",
            parentRouteKey: "taskManager",
            pageType: PageType.EntityDetail,
            headerMode: HeaderMode.InApp,
            title: task.Title);

        // The initial load isn't an edit the user made.
        using (AutoSave.Suspend())
            LoadFromTask();

        // A task with null Events starts with an empty timeline.
        if (task.Events != null)
            foreach (var evt in task.Events) Events.Add(evt);

        // A creation preview doesn't auto-save (create the task first).
        if (!_task.IsVirtualShiftTask) EnableAutoSave();

        // This is fire-and-forget. Lookup failures are swallowed, leaving the user list empty.
        _ = LoadUsersAsync();
    }

    // Status changes (the state-transition buttons) are instant; title /
    // description / category / dates settle after a pause; priority / assignee
    // save as soon as they're chosen.
    private void EnableAutoSave()
    {
        AutoSave
            .Track("the status", AutoSaveTrigger.Immediate,
                new[] { nameof(CurrentStatus) },
                () => StatusDirty,
                CommitStatusAsync)
            .Track("the task's priority and assignee", AutoSaveTrigger.Immediate,
                new[] { nameof(EditPriority), nameof(SelectedAssignee), nameof(EditAssignedToName) },
                () => AssignmentDirty,
                CommitDetailsAsync,
                ValidateDetails)
            .Track("the task", AutoSaveTrigger.Debounced,
                new[] { nameof(EditTitle), nameof(EditDescription), nameof(EditCategory), nameof(EditDueDate) },
                () => TextDirty,
                CommitDetailsAsync,
                ValidateDetails);

        AutoSave.Start();
    }

    private async Task LoadUsersAsync()
    {
        try
        {
            var allUsers = await UserProfileHelper.GetUserProfilesWithSelfAsync(includeInactive: false);
            // Suspending also stops OnSelectedAssigneeChanged from recording a picked identity for
            // this pre-selection.
            using (AutoSave.Suspend())
            {
                AvailableUsers.Clear();
                foreach (var user in allUsers) AvailableUsers.Add(user);

                // Pre-select the user whose name matches the current assignee.
                if (!string.IsNullOrWhiteSpace(EditAssignedToName))
                    SelectedAssignee = AvailableUsers.FirstOrDefault(u =>
                        string.Equals(u.DisplayName, EditAssignedToName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(u.FullName, EditAssignedToName, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { /* ignore */ }
    }

    private void LoadFromTask()
    {
        // Clearing the picked identity makes AssignedToValue fall back to the task's stored
        // AssignedTo. Otherwise a stale pick would keep AssignmentDirty true after a reload.
        _pickedAssignedTo = null;
        CurrentStatus = _task.Status;
        EditTitle = _task.Title;
        EditDescription = _task.Description ?? "";
        EditCategory = _task.Category ?? "";
        EditPriority = _task.Priority;
        EditDueDate = _task.DueDate ?? "";
        EditAssignedToName = _task.AssignedToName ?? "";
    }

    /// <summary>
    /// Null, empty and whitespace-only values compare equal, and surrounding spaces are ignored,
    /// but case still counts. For example, " Fix " equals "Fix", and null equals "", but "fix"
    /// differs from "Fix".
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);

    private string? AssignedToValue => _pickedAssignedTo ?? _task.AssignedTo;

    private bool StatusDirty => !Same(CurrentStatus, _task.Status);

    private bool TextDirty =>
        !Same(EditTitle, _task.Title)
        || !Same(EditDescription, _task.Description)
        || !Same(EditCategory, _task.Category)
        || !Same(EditDueDate, _task.DueDate);

    /// <summary>
    /// A blank priority isn't a change, because both commit paths then keep the task's existing
    /// priority.
    /// </summary>
    private bool AssignmentDirty =>
        (!string.IsNullOrWhiteSpace(EditPriority) && !Same(EditPriority, _task.Priority))
        || !Same(AssignedToValue, _task.AssignedTo)
        || !Same(EditAssignedToName, _task.AssignedToName);

    // Title/description/category/priority/dates/assignee are saved in one
    // shot, so those two groups together count as one thing being saved.
    private bool DetailsDirty => TextDirty || AssignmentDirty;

    private string? ValidateDetails()
        => string.IsNullOrWhiteSpace(EditTitle) ? "Title is required." : null;

    // Applies the edited fields to the task. No-op when nothing actually
    // changed, so nothing hits the network.
    private async Task CommitDetailsAsync()
    {
        // The text group and the assignment group both commit here. Once one of them has saved,
        // the other finds nothing dirty and returns without a network call.
        if (!DetailsDirty) return;

        var user = AuthService.Instance.CurrentUser;
        await PersistAsync(_task with
        {
            Title = EditTitle.Trim(),
            Description = EditDescription.Trim(),
            Category = string.IsNullOrWhiteSpace(EditCategory) ? null : EditCategory.Trim(),
            Priority = string.IsNullOrWhiteSpace(EditPriority) ? _task.Priority : EditPriority,
            DueDate = EditDueDate,
            AssignedTo = AssignedToValue,
            AssignedToName = string.IsNullOrWhiteSpace(EditAssignedToName) ? null : EditAssignedToName.Trim(),
            UpdatedBy = user?.UserId,
            UpdatedByName = user?.FriendlyName,
            UpdatedAt = DateTime.UtcNow.ToString("O")
        });
    }

    // Applies a state-transition button's new status and records it to
    // the timeline.
    private async Task CommitStatusAsync()
    {
        var user = AuthService.Instance.CurrentUser;
        var now = DateTime.UtcNow.ToString("O");

        // FromStatus is read before PersistAsync replaces _task, so it holds the status being
        // left.
        var transition = new TaskEvent(
            Timestamp: now,
            FromStatus: _task.Status,
            ToStatus: CurrentStatus,
            UserId: user?.UserId,
            UserName: user?.FriendlyName,
            AssignedFrom: null,
            AssignedFromName: null,
            AssignedToEmail: _task.AssignedTo,
            AssignedToName: _task.AssignedToName);

        // The event list is copied before the transition is appended, so the current task's list
        // is never mutated in place.
        await PersistAsync(_task with
        {
            Status = CurrentStatus,
            UpdatedBy = user?.UserId,
            UpdatedByName = user?.FriendlyName,
            UpdatedAt = now,
            Events = new List<TaskEvent>(_task.Events ?? new List<TaskEvent>()) { transition }
        });

        // This runs only after a successful save, so a failed write adds no timeline entry. Events
        // is bound to the UI, so the append is queued onto the UI thread; the server's echo may
        // have rebuilt the timeline with it already.
        Dispatcher.UIThread.Post(() =>
        {
            if (!Events.Contains(transition)) Events.Add(transition);
            OnPropertyChanged(nameof(HasEvents));
        });
    }

    // The state-transition buttons call this; the write then settles
    // through the auto-save coordinator.
    [RelayCommand]
    private void SetStatus(string newStatus)
    {
        // A blank status is ignored and the current status stays.
        if (string.IsNullOrWhiteSpace(newStatus)) return;
        CurrentStatus = newStatus;
    }

    // The identity picked from the directory, if any.
    private string? _pickedAssignedTo;

    // A user picked from the directory is identified by email, falling back
    // to the user id; a typed name isn't a real identity.
    partial void OnSelectedAssigneeChanged(UserProfileShort? value)
    {
        // During a suspended load or patch, the selection only mirrors the existing assignee and
        // sets no identity.
        if (value == null || AutoSave.IsSuspended) return;
        _pickedAssignedTo = value.Email ?? value.UserId;
        EditAssignedToName = value.DisplayName;
    }

    // Creates a previewed rota shift as a real task for the current user,
    // carrying the fields they filled in.
    // Nothing touches the rota — the source shift stays exactly as it is.
    [RelayCommand]
    private async Task AddToTasksAsync()
    {
        // IsCreating is set before the first await, so a second click while the create is running
        // returns here.
        if (!_task.IsVirtualShiftTask || IsCreating) return;

        var validation = ValidateDetails();
        if (validation != null)
        {
            CreateError = validation;
            return;
        }

        IsCreating = true;
        CreateError = null;
        try
        {
            var user = AuthService.Instance.CurrentUser;
            var now = DateTime.UtcNow.ToString("O");

            var opening = new TaskEvent(
                Timestamp: now,
                FromStatus: null,
                ToStatus: CurrentStatus,
                UserId: user?.UserId,
                UserName: user?.FriendlyName,
                AssignedFrom: null,
                AssignedFromName: null,
                AssignedToEmail: AssignedToValue,
                AssignedToName: string.IsNullOrWhiteSpace(EditAssignedToName) ? null : EditAssignedToName.Trim());

            // Fields not listed, including the id and the shift link, are carried over from the
            // preview.
            var created = _task with
            {
                Title = EditTitle.Trim(),
                Description = EditDescription.Trim(),
                Category = string.IsNullOrWhiteSpace(EditCategory) ? null : EditCategory.Trim(),
                Status = CurrentStatus,
                Priority = string.IsNullOrWhiteSpace(EditPriority) ? _task.Priority : EditPriority,
                DueDate = EditDueDate,
                AssignedTo = AssignedToValue,
                AssignedToName = string.IsNullOrWhiteSpace(EditAssignedToName) ? null : EditAssignedToName.Trim(),
                CreatedBy = user?.UserId,
                CreatedByName = user?.FriendlyName,
                CreatedAt = now,
                UpdatedBy = user?.UserId,
                UpdatedByName = user?.FriendlyName,
                UpdatedAt = now,
                Events = new List<TaskEvent> { opening },
                IsVirtualShiftTask = false
                // SourceShiftId / SourceShiftDate keep the link back to the rota shift
            };

            // If this throws, _task stays virtual and auto-save stays off, so the user can retry.
            await ApiService.Instance.CreateTaskItemAsync(created);

            // _task must be replaced before EnableAutoSave, otherwise PersistAsync would still see
            // a virtual task and throw.
            _task = created;
            OnPropertyChanged(nameof(IsVirtual));
            OnPropertyChanged(nameof(CreatedByName));
            OnPropertyChanged(nameof(CreatedAt));
            Events.Add(opening);
            OnPropertyChanged(nameof(HasEvents));
            // The constructor skips EnableAutoSave for virtual tasks, so this is the only place it
            // runs for them.
            EnableAutoSave();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Tasks", "Failed to add a shift to the user's tasks", ex);
            CreateError = $"Couldn't add this shift to your tasks: {ex.Message}";
        }
        finally
        {
            IsCreating = false;
        }

        // Edits still pending once the task exists get one more flush now.
        if (!_task.IsVirtualShiftTask && AutoSave.HasUnsavedEdits)
            await AutoSave.FlushAsync();
    }

    // A newer task version arrived over SignalR — apply it, unless this
    // editor has unsaved edits in its queue (don't blow away in-progress work).
    public bool ApplyNotification(NotificationPayload payload)
    {
        if (payload.EntityId != _task.Id) return false;
        // Only a payload carrying an actual JSON value is applied. Anything else is reported as
        // not handled.
        if (payload.Response is not JsonElement { ValueKind: not JsonValueKind.Undefined } json) return false;

        // Skip while unsaved edits are pending so the patch can't clobber
        // the still-unsent text.
        if (AutoSave.HasUnsavedEdits) return false;

        try
        {
            var updated = JsonSerializer.Deserialize<TaskItem>(json, _patchJson);
            if (updated == null) return false;

            // The backend doesn't know about the virtual shift overlay — preserve it
            _task = updated with
            {
                IsVirtualShiftTask = _task.IsVirtualShiftTask,
                SourceShiftId = _task.SourceShiftId,
                SourceShiftDate = _task.SourceShiftDate
            };

            // Loading the patched values must not count as user edits or queue a save back to the
            // server.
            using (AutoSave.Suspend())
            {
                LoadFromTask();
            }

            // The timeline is rebuilt from the server's copy instead of being merged.
            Events.Clear();
            if (_task.Events is { Count: > 0 } list)
                foreach (var evt in list) Events.Add(evt);

            OnPropertyChanged(nameof(HasEvents));
            OnPropertyChanged(nameof(CreatedByName));
            OnPropertyChanged(nameof(CreatedAt));

            return true;
        }
        catch
        {
            // A payload that fails to deserialize is treated as not applied, and the current state
            // is left as it was.
            return false;
        }
    }

    /// <summary>
    /// The task is replaced only after the update call returns. If the call throws, _task stays
    /// unchanged, so the edited fields remain dirty.
    /// </summary>
    private async Task PersistAsync(TaskItem updated)
    {
        // The rota preview mustn't write anything until the user chooses to
        // create the task.
        if (_task.IsVirtualShiftTask)
            throw new InvalidOperationException("this shift isn't a task yet — add it to your tasks first.");

        await ApiService.Instance.UpdateTaskItemAsync(updated);
        _task = updated;
    }

    /// <summary>
    /// The comparisons are exact and case-sensitive, so a status such as "Active" sets none of
    /// these flags.
    /// </summary>
    public bool IsNew => CurrentStatus == "new";
    public bool IsActive => CurrentStatus == "active";
    public bool IsResolved => CurrentStatus == "resolved";
    public bool IsClosed => CurrentStatus == "closed";

    /// <summary>
    /// The flags are computed from CurrentStatus, so bindings need an explicit change notice for
    /// each one.
    /// </summary>
    partial void OnCurrentStatusChanged(string value)
    {
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsResolved));
        OnPropertyChanged(nameof(IsClosed));
    }

    [ObservableProperty] private string _currentStatus = "";
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editDescription = "";
    [ObservableProperty] private string _editCategory = "";
    /// <summary>
    /// This default is overwritten by LoadFromTask in the constructor.
    /// </summary>
    [ObservableProperty] private string _editPriority = "medium";
    [ObservableProperty] private string _editDueDate = "";
    [ObservableProperty] private string _editAssignedToName = "";

    public ObservableCollection<UserProfileShort> AvailableUsers { get; } = new();
    [ObservableProperty] private UserProfileShort? _selectedAssignee;
}
