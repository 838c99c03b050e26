/*
 * Holds an employee's profile, status choices and extra fields for binding, with change tracking
 * delegated to an AutoSaveCoordinator. Two tracked groups, status and contact details, both commit
 * through SaveAsync. LoadAsync fills the properties inside a suspended scope, sets the committed
 * baselines from them, then starts the coordinator.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using App.Services;

namespace App.ViewModels;

public partial class EmployeeViewModel : ObservableObject, IAutoSaveHost
{
    public AutoSaveCoordinator AutoSave { get; }

    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _department = "";
    [ObservableProperty] private string _position = "";
    [ObservableProperty] private string _selectedStatus;
    /// <summary>
    /// Starts null like _selectedStatus, so the status track reads clean before loading.
    /// </summary>
    private string _committedStatus;

    public ObservableCollection<string> Statuses { get; } = new();
    public ObservableCollection<EmployeeField> Fields { get; } = new();

    private string _committedEmail = "";
    private string _committedPhone = "";

    public EmployeeViewModel()
    {
        AutoSave = new AutoSaveCoordinator(this, "Employee");
        // Dirty when the status differs from its last committed value.
        AutoSave.Track("your status", AutoSaveTrigger.Immediate,
            [nameof(SelectedStatus)],
            isDirty: () => SelectedStatus != _committedStatus,
            commitAsync: SaveAsync);
        AutoSave.Track("your contact details", AutoSaveTrigger.Debounced,
            [nameof(Email), nameof(Phone)],
            isDirty: () => Email != _committedEmail || Phone != _committedPhone,
            commitAsync: SaveAsync);
    }

    public async Task LoadAsync()
    {
        var data = await ApiService.Instance.GetEmployeeAsync();
        using (AutoSave.Suspend())
        {
            DisplayName = data.Employee.DisplayName;
            Email = data.Employee.Email;
            Phone = data.Employee.Phone;
            Department = data.Employee.Department;
            Position = data.Employee.Position;

            Statuses.Clear();
            foreach (var s in data.Statuses) Statuses.Add(s);
            SelectedStatus = data.Employee.CurrentStatus;

            Fields.Clear();
            foreach (var f in data.Fields) Fields.Add(f);

            // Baselines taken from the loaded values leave both tracks clean when loading ends.
            _committedStatus = SelectedStatus;
            _committedEmail = Email;
            _committedPhone = Phone;
        }
        AutoSave.Start();
    }

    /// <summary>
    /// Either track's commit records all three baselines at once.
    /// </summary>
    private async Task SaveAsync()
    {
        // Values are read before the await, so an edit made during the delay differs from its new
        // baseline and its track stays dirty.
        var status = SelectedStatus;
        var email = Email;
        var phone = Phone;

        await Task.Delay(500);
        _committedStatus = status;
        _committedEmail = email;
        _committedPhone = phone;
    }
}
