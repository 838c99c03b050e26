using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using App.Helpers;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class TasksViewModel : ObservableObject, IRefreshable, ISignalRPatchable
{
    // Resident-assigned TaskItems + on-the-fly "🔄 Tour Shift" rows
    // built from the shift plan. The virtual rows are read-only —
    // pressing delete on one removes it from the in-memory list only
    // until the next refresh, where it'll come back. A TaskItem with
    // the same Id wins over the virtual one if both ever land in the
    // same list (de-dupe by Id below).
    public ObservableCollection<TaskItem> Tasks { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Clear happens only after both awaits finish, so a throw from the shift service leaves the
    /// previous rows on screen and sets the error banner instead.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Two sources merge here: persisted TaskItems and the
            // virtual shift-derived rows. A failure in the items load
            // falls back to empty so the virtual rows still show.
            List<TaskItem> items = [];
            try { items = await ApiService.Instance.GetTaskItemsAsync(); }
            catch { /* partial state ok — virtual rows still merge below */ }

            var virtuals = await ShiftTaskService.GetVirtualShiftTasksAsync();

            // Ids are compared ignoring case, so a virtual row whose Id differs only in case from
            // a stored item is dropped and the stored item is shown.
            var existingIds = new HashSet<string>(items.Select(t => t.Id),
                                                  StringComparer.OrdinalIgnoreCase);
            var fresh = virtuals.Where(st => !existingIds.Contains(st.Id)).ToList();

            Tasks.Clear();
            // Stored items always come first and virtual rows after, in each source's own order.
            foreach (var t in items) Tasks.Add(t);
            foreach (var t in fresh) Tasks.Add(t);

            // Surface diagnostic only when no shift rows came back —
            // a normal day with no shift won't show a banner.
            if (virtuals.Count == 0
                && !string.IsNullOrEmpty(ShiftTaskService.LastDiagnostic))
            {
                // This banner can appear even when stored items loaded fine, because only the
                // virtual count is checked.
                ErrorMessage = "[Shift debug] " + ShiftTaskService.LastDiagnostic;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load tasks: {ex.Message}";
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void SelectTask(TaskItem task)
        => NavigationService.Instance.NavigateTo(new TaskDetailViewModel(task));

    [RelayCommand]
    private void NavigateToCreate()
        => NavigationService.Instance.NavigateTo(new TaskCreateViewModel());

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task DeleteTask(TaskItem? task)
    {
        if (task is null) return;
        try
        {
            // Virtual shift-tasks aren't persisted, so a DELETE call
            // would fail. Just remove from the local list — it'll come
            // back on the next refresh.
            if (task.IsVirtualShiftTask)
            {
                Tasks.Remove(task);
                return;
            }

            await ApiService.Instance.DeleteTaskItemAsync(task.Id);
            Tasks.Remove(task);
        }
        catch (Exception ex) { ErrorMessage = $"Delete failed: {ex.Message}"; }
    }

    // Officer cycles task status: new → active → resolved → closed → new.
    [RelayCommand]
    private async Task ToggleTaskStatus(TaskItem? task)
    {
        if (task is null) return;
        try
        {
            // Status is lower-cased before matching, so "Resolved" becomes "closed". Null or any
            // unknown value goes to "active".
            var nextStatus = task.Status?.ToLowerInvariant() switch
            {
                "new"      => "active",
                "active"   => "resolved",
                "resolved" => "closed",
                "closed"   => "new",
                _          => "active",
            };

            var user = AuthService.Instance.CurrentUser;
            // 'with' builds a new record, so the row in Tasks keeps its old status until the
            // reload below replaces it.
            var updated = task with
            {
                Status        = nextStatus,
                UpdatedAt     = DateTime.UtcNow.ToString("O"),
                UpdatedBy     = user?.UserId ?? "",
                UpdatedByName = user?.FriendlyName ?? "",
            };

            // Virtual rows aren't persisted yet — POST to persist them
            // as a real TaskItem the first time the officer touches a
            // status control. Subsequent status changes go through PUT.
            if (task.IsVirtualShiftTask)
            {
                // The flag is cleared before the POST so the stored copy is not marked virtual. It
                // keeps the virtual row's Id.
                updated = updated with { IsVirtualShiftTask = false };
                await ApiService.Instance.CreateTaskItemAsync(updated);
            }
            else
            {
                await ApiService.Instance.UpdateTaskItemAsync(updated);
            }

            // Full reload rather than an in-place swap. If the server keeps the Id, the dedupe in
            // LoadAsync hides the virtual row behind the new stored item.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = $"Status update failed: {ex.Message}"; }
    }

    // ── Server-push ─────
    Task IRefreshable.RefreshAsync() => LoadAsync();

    /// <summary>Apply one event. A "deleted" action removes the task
    /// by Id; anything else upserts from the embedded body
    /// (insert-if-missing). Bodies without an Id are ignored.</summary>
    public bool ApplyNotification(NotificationPayload payload)
    {
        // Any failure, such as malformed JSON, is reported as false rather than thrown.
        try
        {
            // A "deleted" action with an empty EntityId falls through to the upsert path below.
            if (payload.Action?.ToLowerInvariant() == "deleted"
                && !string.IsNullOrEmpty(payload.EntityId))
            {
                var gone = Tasks.FirstOrDefault(t =>
                    string.Equals(t.Id, payload.EntityId,
                                  StringComparison.OrdinalIgnoreCase));
                if (gone is null) return false;
                Tasks.Remove(gone);
                return true;
            }

            if (payload.Response is not { } body
                || body.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                return false;
            var item = System.Text.Json.JsonSerializer
                .Deserialize<TaskItem>(body.GetRawText(), _patchJson);
            if (item is null || string.IsNullOrWhiteSpace(item.Id))
                return false;

            var idx = -1;
            for (int i = 0; i < Tasks.Count; i++)
                if (string.Equals(Tasks[i].Id, item.Id, StringComparison.OrdinalIgnoreCase))
                { idx = i; break; }

            // Replacing by index keeps the row's position. Unknown Ids are appended after any
            // virtual rows.
            if (idx >= 0) Tasks[idx] = item;
            else Tasks.Add(item);
            return true;
        }
        catch { return false; }
    }

    private static readonly System.Text.Json.JsonSerializerOptions _patchJson =
        new() { PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
