/*
 * Backs a form that creates a new store or edits an existing one. In create mode the fields start
 * empty, and CreateAsync checks the name, builds a store with a generated id, sends it to the API,
 * raises Saved with true and navigates back. In edit mode the constructor loads the store's
 * fields, records a fingerprint baseline and registers the fields with the AutoSaveCoordinator.
 * Debounced edits are committed through CommitEditsAsync, which updates the API, advances the
 * baseline and raises Saved with false on the UI thread.
 */
using System;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class StoreEditViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    /// <summary>
    /// Null selects create mode, which drives IsNew, the route names and whether auto-save is set
    /// up at all.
    /// </summary>
    private readonly Store? _existing;
    private readonly string _organizationId;

    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _storeAddress = "";
    [ObservableProperty] private string _postalCode = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _country = "";
    [ObservableProperty] private bool _isOpen = true;
    [ObservableProperty] private bool _isAutomaticStore;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;

    public RouteInfo Route { get; }
    public bool IsNew => _existing == null;
    public event Action<Store, bool>? Saved;

    public AutoSaveCoordinator AutoSave { get; }

    public string CreateButtonText => IsSaving ? "Creating…" : "Create store";

    /// <summary>
    /// CreateButtonText is computed, so its change must be raised by hand whenever IsSaving flips.
    /// </summary>
    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(CreateButtonText));

    /// <summary>
    /// A control character joins the fingerprint fields, so ordinary text in one field is unlikely
    /// to shift into the next.
    /// </summary>
    private const char FieldSeparator = '\u001F';
    private string _baseline = "";

    public StoreEditViewModel(Store? existing, string organizationId)
    {
        AutoSave = new AutoSaveCoordinator(this, "Stores");

        _existing = existing;
        _organizationId = organizationId;
        Route = new RouteInfo(
            existing == null ? "storeCreate" : "storeEdit",
            "myProfile",
            PageType.EntityDetail,
            HeaderMode.InApp,
            existing == null ? "New Store" : "Edit Store");

        if (existing != null)
        {
            // Fields are assigned inside the Suspend scope and before Track and Start are called.
            // The baseline is then taken from the loaded values, so isDirty stays false until the
            // user changes something.
            using (AutoSave.Suspend())
            {
                StoreName = existing.Name;
                StoreAddress = existing.Address ?? "";
                PostalCode = existing.PostalCode ?? "";
                City = existing.City ?? "";
                Country = existing.Country ?? "";
                IsOpen = existing.IsOpen;
                IsAutomaticStore = existing.IsAutomaticStore ?? false;
            }
            _baseline = Fingerprint();

            // isDirty compares trimmed values, so whitespace-only edits don't count as changes.
            // The validate callback returns a message when the name is blank and null otherwise.
            AutoSave.Track(
                name: "store details",
                trigger: AutoSaveTrigger.Debounced,
                properties: new[]
                {
                    nameof(StoreName), nameof(StoreAddress), nameof(PostalCode),
                    nameof(City), nameof(Country), nameof(IsOpen), nameof(IsAutomaticStore),
                },
                isDirty: () => !string.Equals(Fingerprint(), _baseline, StringComparison.Ordinal),
                commitAsync: CommitEditsAsync,
                validate: () => string.IsNullOrWhiteSpace(StoreName)
                    ? "A store needs a name before it can be stored."
                    : null);

            AutoSave.Start();
        }
    }

    /// <summary>
    /// Trimmed text fields are followed by the two flags, giving separator-joined text such as
    /// Main, empty address, and so on, ending in True and False.
    /// </summary>
    private string Fingerprint()
    {
        const char SEP = FieldSeparator;
        return string.Join(SEP, StoreName.Trim(), StoreAddress.Trim(), PostalCode.Trim(),
            City.Trim(), Country.Trim(), IsOpen, IsAutomaticStore);
    }

    /// <summary>
    /// Blank optional fields become null, and WorkingHours comes from the existing store, so it is
    /// null when creating.
    /// </summary>
    private Store BuildStore(string id)
    {
        return new Store(
            Id: id,
            OrganizationId: _organizationId,
            Name: StoreName.Trim(),
            Address: string.IsNullOrWhiteSpace(StoreAddress) ? null : StoreAddress.Trim(),
            IsAutomaticStore: IsAutomaticStore,
            IsOpen: IsOpen,
            WorkingHours: _existing?.WorkingHours,
            PostalCode: string.IsNullOrWhiteSpace(PostalCode) ? null : PostalCode.Trim(),
            City: string.IsNullOrWhiteSpace(City) ? null : City.Trim(),
            Country: string.IsNullOrWhiteSpace(Country) ? null : Country.Trim());
    }

    private async Task CommitEditsAsync()
    {
        // The fingerprint is captured before the await, so edits made during the API call stay
        // dirty against the older baseline.
        var committed = Fingerprint();
        // _existing is non-null here because Track is only registered in edit mode.
        var updated = BuildStore(_existing!.Id);
        await ApiService.Instance.UpdateStoreAsync(_organizationId, updated);
        _baseline = committed;
        // Saved runs on the UI thread, directly if this call is already on it.
        if (Dispatcher.UIThread.CheckAccess()) Saved?.Invoke(updated, false);
        else await Dispatcher.UIThread.InvokeAsync(() => Saved?.Invoke(updated, false));
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // A blank name stops here, before IsSaving is set.
        if (string.IsNullOrWhiteSpace(StoreName))
        {
            ErrorMessage = "Store name is required.";
            return;
        }

        IsSaving = true;
        ErrorMessage = null;

        try
        {
            // The id is "store-", then the current Unix time in milliseconds, then the first seven
            // hex digits of a hyphen-free GUID.
            var id = $"store-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N")[..7]}";
            var store = BuildStore(id);
            var created = await ApiService.Instance.CreateStoreAsync(_organizationId, store);
            // If the API call throws, Saved and GoBack are both skipped and the message is shown
            // instead.
            Saved?.Invoke(created, true);
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to save: " + ex.Message;
        }
        finally
        {
            // IsSaving is reset even after a failure, which restores the button text.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();
}
