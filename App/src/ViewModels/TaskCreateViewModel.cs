/*
 * Collects the fields for a new task and submits it as a TaskItem through ApiService. The new task
 * is assigned to and authored by the current user. Saving validates the title, sends a single
 * create request and navigates back on success. On failure it stays on the page and shows the
 * error message.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels
{
    public partial class TaskCreateViewModel : ObservableObject, IRoutable
    {
        public RouteInfo Route { get; } = new RouteInfo("taskCreate", "taskManager", PageType.EntityDetail, HeaderMode.InApp, "Create Task");

        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private bool _isSaving;
        [ObservableProperty] private string _taskTitle = "";
        [ObservableProperty] private string _taskDescription = "";
        [ObservableProperty] private string _taskCategory = "";
        [ObservableProperty] private string _taskPriority = "medium";
        /// <summary>
        /// Defaults to seven days after the local current date, formatted yyyy-MM-dd with the
        /// invariant culture, so the digits never depend on the locale.
        /// </summary>
        [ObservableProperty] private string _taskDueDate = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        public string SaveButtonText => IsSaving ? "Saving…" : "Create";

        /// <summary>
        /// The generated IsSaving setter cannot know that SaveButtonText depends on it, so this
        /// hook raises that change itself.
        /// </summary>
        partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(SaveButtonText));

        /// <summary>
        /// Set only after a successful create, before navigating back; it stays false after a
        /// failure or Cancel.
        /// </summary>
        public bool Created { get; private set; }

        // ── Create ──

        [RelayCommand]
        private async Task SaveAsync()
        {
            // A blank title is rejected before any request is sent, and IsSaving is never set.
            if (string.IsNullOrWhiteSpace(TaskTitle))
            {
                ErrorMessage = "Title is required.";
                return;
            }

            IsSaving = true;
            ErrorMessage = null;

            try
            {
                var u = AuthService.Instance.CurrentUser;
                // A single round-trip ISO 8601 UTC timestamp is used for both CreatedAt and
                // UpdatedAt, so the two values match.
                var now = DateTime.UtcNow.ToString("O");
                // The id has the form "task-<Unix milliseconds>-<first 7 hex digits of a new
                // GUID>". The user fields are null when no one is signed in. A blank description
                // becomes an empty string, while a blank category becomes null.
                var task = new TaskItem(
                    Id: $"task-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N")[..7]}",
                    Title: TaskTitle.Trim(),
                    Description: string.IsNullOrWhiteSpace(TaskDescription) ? "" : TaskDescription.Trim(),
                    Status: "new",
                    Category: string.IsNullOrWhiteSpace(TaskCategory) ? null : TaskCategory.Trim(),
                    AssignedTo: u?.Email,
                    AssignedToName: u?.FriendlyName,
                    CreatedBy: u?.UserId,
                    CreatedByName: u?.FriendlyName,
                    UpdatedBy: u?.UserId,
                    UpdatedByName: u?.FriendlyName,
                    Priority: TaskPriority,
                    DueDate: TaskDueDate,
                    CreatedAt: now,
                    UpdatedAt: now,
                    OrganizationId: null, StoreId: null, ZoneId: null, DeviceId: null, Events: null);

                await ApiService.Instance.CreateTaskItemAsync(task);

                Created = true;
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex)
            {
                // The page stays open, so the user can correct the input and try again.
                ErrorMessage = $"Failed to create task: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel() => NavigationService.Instance.GoBack();
    }
}
