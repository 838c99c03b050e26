using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using App.Models;
using App.Services;

namespace App.ViewModels;

public partial class MyProfileViewModel : UserProfileFormViewModel
{
    public AccountDeletionViewModel AccountDeletion { get; }

    protected override bool AppliesLanguageToThisDevice => true;

    [ObservableProperty]
    private string _createdAt = "";

    [ObservableProperty]
    private string _updatedAt = "";

    [ObservableProperty]
    private string _tokenExpires = "";

    [ObservableProperty]
    private string _identityProvider = "Azure AD B2C";

    [ObservableProperty]
    private int _selectedTabIndex;

    // ── Organizations ──

    public ObservableCollection<OrganizationItem> Organizations { get; } = new();

    [ObservableProperty]
    private Organization? _activeOrganization;

    [ObservableProperty]
    private bool _isOrganizationsSectionOpen;

    [ObservableProperty]
    private bool _isStoresSectionOpen;

    [ObservableProperty]
    private bool _isLoadingOrganizations;

    [ObservableProperty]
    private string? _organizationsError;

    [ObservableProperty]
    private bool _isEditingOrganization;

    [ObservableProperty]
    private string? _organizationEditNotice;

    /// <summary>The organization the editor card was opened on.</summary>
    private Organization? _editingOrganization;

    [ObservableProperty]
    private string _editOrgName = "";

    [ObservableProperty]
    private string _editOrgAddress = "";

    [ObservableProperty]
    private string _editOrgContact = "";

    [ObservableProperty]
    private string _editOrgLegalId = "";

    /// <summary>What the API holds for the organization being edited, as our last successful
    /// save left it — or as loaded, if nothing has been saved since. <see
    /// cref="HasUnsavedOrganizationEdits"/> re-reads the four fields and compares, so the value
    /// itself is never stored in a <c>[ObservableProperty]</c>.</summary>
    private string _committedOrganization = "";

    // ── Stores ──

    public ObservableCollection<Store> Stores { get; } = new();

    [ObservableProperty]
    private bool _isLoadingStores;

    [ObservableProperty]
    private string? _storesError;

    // ── Store / Zone sub-tabs ──

    [ObservableProperty]
    private int _storesSubTab;

    /// <summary>
    /// These are recomputed in OnStoresSubTabChanged, which raises their change notifications.
    /// </summary>
    public bool IsStoresSubTab0 => StoresSubTab == 0;
    public bool IsStoresSubTab1 => StoresSubTab == 1;
    public bool IsStoresSubTab2 => StoresSubTab == 2;

    // ── Store Groups ──

    public ObservableCollection<StoreGroup> StoreGroups { get; } = new();

    [ObservableProperty]
    private bool _isLoadingStoreGroups;

    [ObservableProperty]
    private string? _storeGroupsError;

    // ── Zones ──

    public ObservableCollection<ZoneInfo> Zones { get; } = new();

    [ObservableProperty]
    private bool _isLoadingZones;

    [ObservableProperty]
    private string? _zonesError;

    // ── Organization actions ──

    [RelayCommand]
    private async Task RefreshTokenAsync()
    {
        // Settle the form first: the page is reloaded once the token is refreshed.
        await AutoSave.FlushAsync();
        IsLoading = true;
        var result = await AuthService.Instance.AcquireTokenSilentAsync();
        // A null result leaves the page as it was; only a newly acquired token triggers a reload.
        if (result != null) await LoadAsync();
        IsLoading = false;
    }

    [RelayCommand]
    private async Task SwitchOrganizationAsync(OrganizationItem item)
    {
        // Choosing the current organization does nothing, not even a flush.
        if (item.Id == OrganizationId) return;

        // Give the outgoing organization's pending edits a chance to save before this form is
        // rebound to the incoming one.
        await AutoSave.FlushAsync();

        // A card being edited cannot survive the rebind — it holds the outgoing organization.
        // What could not be saved is named in the notice.
        OrganizationEditNotice = HasUnsavedOrganizationEdits ? PendingOrganizationNotice() : null;
        // Only the card closes. The fields and the organization being edited remain, so a later
        // autosave still commits to the outgoing organization, not the incoming one.
        IsEditingOrganization = false;

        // Tell the client
        AuthService.Instance.SwitchOrganization(item.Id);

        // Update local state
        ActiveOrganization = item.Org;
        // This is set after the API switch and before the flags loop, which compares against it.
        OrganizationId = item.Id;
        // The store tab's lists belong to the outgoing organization; they reload on next view,
        // and an open stores section (now on its first sub-tab) reloads its stores below.
        Stores.Clear(); StoreGroups.Clear(); Zones.Clear(); StoresSubTab = 0;

        // Update active flag on all items
        foreach (var org in Organizations)
            org.IsActive = org.Id == OrganizationId;

        if (IsStoresSectionOpen)
            await LoadStoresAsync();
    }

    // ── Organization operations ──

    private async Task LoadOrganizationsAsync()
    {
        IsLoadingOrganizations = true;
        OrganizationsError = null;
        try
        {
            var orgs = await ApiService.Instance.GetOrganizationsAsync();
            // The list is cleared only after the request succeeds; a failed load leaves the
            // previous entries shown beside the error.
            Organizations.Clear();
            foreach (var org in orgs)
            {
                // If no organization matches OrganizationId, every item is inactive and
                // ActiveOrganization keeps its previous value.
                var item = new OrganizationItem(org, isActive: org.Id == OrganizationId);
                Organizations.Add(item);
                if (org.Id == OrganizationId)
                    ActiveOrganization = org;
            }
        }
        catch (Exception ex)
        {
            OrganizationsError = $"Failed to load organizations: {ex.Message}";
        }
        finally
        {
            IsLoadingOrganizations = false;
        }
    }

    [RelayCommand]
    private async Task EditOrganizationAsync()
    {
        if (ActiveOrganization == null) return;

        // Let a pending save of the card settle before it is reloaded.
        await AutoSave.FlushAsync();
        var org = ActiveOrganization;
        // The flush awaits a save, so the active organization is read again afterwards; a switch
        // made in the meantime is picked up here.
        if (org == null) return;

        // Edits that could not be saved stay on the card rather than being replaced.
        if (HasUnsavedOrganizationEdits)
        {
            IsEditingOrganization = true;
            // Pending edits may belong to another organization than the active one; the notice
            // then names both the stuck edits and the one waiting to open.
            OrganizationEditNotice = _editingOrganization?.Id == org.Id
                ? PendingOrganizationNotice()
                : PendingOrganizationNotice() + $" '{org.Name}' opens once they are.";
            return;
        }

        _editingOrganization = org;
        // Suspended: this populates the card with the organization being showed, not with
        // anything the user typed — taking it as a form change would re-save the organization
        // the moment it is opened.
        using (AutoSave.Suspend())
        {
            EditOrgName = org.Name;
            EditOrgAddress = org.Address ?? "";
            EditOrgContact = org.Contact ?? "";
            EditOrgLegalId = org.LegalId ?? "";
        }
        MarkOrganizationCommitted();
        OrganizationEditNotice = null;
        IsEditingOrganization = true;
    }

    [RelayCommand]
    private async Task CloseOrganizationEditorAsync()
    {
        await AutoSave.FlushAsync();
        // The flush could not commit everything, so the card stays open with the notice instead of
        // hiding unsaved edits.
        if (HasUnsavedOrganizationEdits)
        {
            OrganizationEditNotice = PendingOrganizationNotice();
            return;
        }
        OrganizationEditNotice = null;
        IsEditingOrganization = false;
    }

    [RelayCommand]
    private async Task DiscardOrganizationEditsAsync()
    {
        var org = _editingOrganization;
        // Suspended: writing the committed value back into the fields must not be taken as
        // a new edit to save.
        using (AutoSave.Suspend())
        {
            // With no organization being edited, the fields are emptied and the baseline becomes
            // four empty strings.
            EditOrgName = org?.Name ?? "";
            EditOrgAddress = org?.Address ?? "";
            EditOrgContact = org?.Contact ?? "";
            EditOrgLegalId = org?.LegalId ?? "";
        }
        MarkOrganizationCommitted();
        _editingOrganization = null;
        IsEditingOrganization = false;
        OrganizationEditNotice = org == null ? null : $"Discarded the unsaved changes to '{org.Name}'.";

        // Discarding ends the in-flight edit, so a failure headline still hanging over it is
        // cleared by this flush (a pass that finds nothing unsaved drops it) rather than left to
        // point at a field the user has given up. If other tracked edits are still pending, their
        // error stays visible.
        await AutoSave.FlushAsync();
    }

    // ── Organization autosave ───────────────────────────────────────

    /// <summary>
    /// Whether the editor fields differ from <see cref="_committedOrganization"/>, the last
    /// shape the API confirmed. Equality rather than a per-field notion of "dirty": a field
    /// restored to its saved value is no longer an edit.
    /// </summary>
    public bool HasUnsavedOrganizationEdits => OrganizationSignature() != _committedOrganization;

    private void NotifyOrganizationEditsChanged() =>
        OnPropertyChanged(nameof(HasUnsavedOrganizationEdits));

    /// <summary>The saved state just became what the editor shows — loaded, committed or
    /// given up on — so nothing there is unsaved.</summary>
    private void MarkOrganizationCommitted()
    {
        _committedOrganization = OrganizationSignature();
        NotifyOrganizationEditsChanged();
    }

    private string PendingOrganizationNotice() =>
        $"Your changes to '{_editingOrganization?.Name ?? "this organization"}' haven't been " +
        $"saved — the save status in the header says why. Correct the value and it saves itself, " +
        $"or press Discard to give the changes up.";

    /// <summary>
    /// Fields are trimmed, so padding alone is never an unsaved edit: "Acme " and "Acme" give the
    /// same signature.
    /// </summary>
    private string OrganizationSignature() =>
        string.Join(SignatureSeparator, new[]
        {
            EditOrgName.Trim(),
            EditOrgAddress.Trim(),
            EditOrgContact.Trim(),
            EditOrgLegalId.Trim(),
        });

    /// <summary>Returns why the organization edit cannot be saved, or null if it can.</summary>
    private string? ValidateOrganization()
    {
        // This mirrors the guard in CommitOrganizationAsync, so autosave reports why nothing was
        // sent instead of silently skipping.
        if (_editingOrganization == null)
            return "No organization is open for editing.";
        // A whitespace-only name fails here, matching the trimmed name that would be sent.
        if (string.IsNullOrWhiteSpace(EditOrgName))
            return "Organization name is required.";
        return null;
    }

    private async Task CommitOrganizationAsync()
    {
        var org = _editingOrganization;
        if (org == null) return;

        var updated = new Organization(
            org.Id,
            EditOrgName.Trim(),
            string.IsNullOrWhiteSpace(EditOrgAddress) ? null : EditOrgAddress.Trim(),
            string.IsNullOrWhiteSpace(EditOrgContact) ? null : EditOrgContact.Trim(),
            string.IsNullOrWhiteSpace(EditOrgLegalId) ? null : EditOrgLegalId.Trim(),
            org.ParentOrg
        );

        // The signature is taken before the await. Anything typed while the request is in flight
        // then still differs from the committed value, so it counts as unsaved and gets its own
        // save.
        var signatureSent = OrganizationSignature();
        await ApiService.Instance.UpdateOrganizationAsync(updated);

        // The committed baseline is what was sent, not what the fields hold now. If the name
        // changed from "Acme" to "Acme Ltd" during the request, "Acme Ltd" stays pending.
        _editingOrganization = updated;
        _committedOrganization = signatureSent;

        NotifyOrganizationEditsChanged();
        OrganizationEditNotice = null;

        // Update local state
        if (ActiveOrganization?.Id == updated.Id)
        {
            ActiveOrganization = updated;
        }

        // Update in collection
        var item = Organizations.FirstOrDefault(o => o.Id == updated.Id);
        if (item != null)
        {
            var index = Organizations.IndexOf(item);
            // A new item replaces the old one at the same index and keeps its active flag, so
            // bound lists receive a replace notification.
            Organizations[index] = new OrganizationItem(updated, item.IsActive);
        }
    }

    // ── Store operations ──

    private async Task LoadStoresAsync()
    {
        IsLoadingStores = true;
        StoresError = null;
        try
        {
            var organizationId = OrganizationId;
            var stores = await ApiService.Instance.GetStoresAsync();
            // A load begun for the outgoing organization must not fill the incoming one's list.
            if (organizationId != OrganizationId) return;
            Stores.Clear();
            foreach (var store in stores)
                Stores.Add(store);
        }
        catch (Exception ex)
        {
            StoresError = $"Failed to load stores: {ex.Message}";
        }
        finally
        {
            IsLoadingStores = false;
        }
    }

    [RelayCommand]
    private void CreateStore()
    {
        var vm = new StoreEditViewModel(null, OrganizationId);
        vm.Saved += OnStoreSaved;
        NavigationService.Instance.NavigateTo(vm, "New Store");
    }

    [RelayCommand]
    private void EditStore(Store store)
    {
        var vm = new StoreEditViewModel(store, OrganizationId);
        vm.Saved += OnStoreSaved;
        NavigationService.Instance.NavigateTo(vm, "Edit Store");
    }

    private void OnStoreSaved(Store store, bool isNew)
    {
        if (isNew)
        {
            Stores.Add(store);
        }
        else
        {
            // A store missing from the list, for instance after a refresh, is not added back on
            // save.
            var existing = Stores.FirstOrDefault(s => s.Id == store.Id);
            if (existing != null)
            {
                var index = Stores.IndexOf(existing);
                if (index >= 0)
                    Stores[index] = store;
            }
        }
    }

    [RelayCommand]
    private async Task DeleteStoreAsync(Store store)
    {
        StoresError = null;
        try
        {
            // A false result means the server had no such store. Failures of the call itself are
            // reported separately below.
            var ok = await ApiService.Instance.DeleteStoreAsync(OrganizationId, store.Id);
            if (ok)
                Stores.Remove(store);
            else
                StoresError = "Store not found.";
        }
        catch (Exception ex)
        {
            StoresError = $"Failed to delete: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RefreshStoresAsync()
    {
        // The list is emptied before loading. If the reload fails, the error is shown with an
        // empty list.
        Stores.Clear();
        await LoadStoresAsync();
    }

    // ── Store Group operations ──

    private async Task LoadStoreGroupsAsync()
    {
        IsLoadingStoreGroups = true;
        StoreGroupsError = null;
        try
        {
            var organizationId = OrganizationId;
            var groups = await ApiService.Instance.GetStoreGroupsAsync();
            // A load begun for the outgoing organization must not fill the incoming one's list.
            if (organizationId != OrganizationId) return;
            StoreGroups.Clear();
            foreach (var group in groups)
                StoreGroups.Add(group);
        }
        catch (Exception ex)
        {
            StoreGroupsError = $"Failed to load store groups: {ex.Message}";
        }
        finally
        {
            IsLoadingStoreGroups = false;
        }
    }

    [RelayCommand]
    private async Task RefreshStoreGroupsAsync()
    {
        StoreGroups.Clear();
        await LoadStoreGroupsAsync();
    }

    [RelayCommand]
    private async Task DeleteStoreGroupAsync(StoreGroup group)
    {
        StoreGroupsError = null;
        try
        {
            var ok = await ApiService.Instance.DeleteStoreGroupAsync(group.Id);
            if (ok)
                StoreGroups.Remove(group);
            else
                StoreGroupsError = "Store group not found.";
        }
        catch (Exception ex)
        {
            StoreGroupsError = $"Failed to delete: {ex.Message}";
        }
    }

    // ── Zone operations ──

    private async Task LoadZonesAsync(bool forceRefresh = false)
    {
        IsLoadingZones = true;
        ZonesError = null;
        try
        {
            var organizationId = OrganizationId;
            var zones = await ApiService.Instance.GetZonesForOrganizationAsync(forceRefresh);
            // A load begun for the outgoing organization must not fill the incoming one's list.
            if (organizationId != OrganizationId) return;
            Zones.Clear();
            foreach (var zone in zones)
                Zones.Add(zone);
        }
        catch (Exception ex)
        {
            ZonesError = $"Failed to load zones: {ex.Message}";
        }
        finally
        {
            IsLoadingZones = false;
        }
    }

    [RelayCommand]
    private async Task RefreshZonesAsync()
    {
        Zones.Clear();
        // Only an explicit refresh forces the zones fetch.
        await LoadZonesAsync(forceRefresh: true);
    }

    [RelayCommand]
    private async Task DeleteZoneAsync(ZoneInfo zone)
    {
        ZonesError = null;
        try
        {
            var ok = await ApiService.Instance.DeleteZoneAsync(zone.Id);
            if (ok)
                Zones.Remove(zone);
            else
                ZonesError = "Zone not found.";
        }
        catch (Exception ex)
        {
            ZonesError = $"Failed to delete: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SetStoresSubTab(string index) => StoresSubTab = int.Parse(index);

    partial void OnIsOrganizationsSectionOpenChanged(bool value)
    {
        // Loading happens only when the section opens with an empty list, so an organization with
        // none is fetched again on every open. Load failures are caught inside the load method, so
        // the discarded task never faults.
        if (value && Organizations.Count == 0)
            _ = LoadOrganizationsAsync();
    }

    partial void OnIsStoresSectionOpenChanged(bool value)
    {
        // Opening reloads stores only when the list is empty, so an organization with no stores is
        // fetched again each time.
        if (value && Stores.Count == 0)
            _ = LoadStoresAsync();
    }

    // Organization edits are compared with their baseline on every change.
    partial void OnEditOrgNameChanged(string value) => NotifyOrganizationEditsChanged();
    partial void OnEditOrgAddressChanged(string value) => NotifyOrganizationEditsChanged();
    partial void OnEditOrgContactChanged(string value) => NotifyOrganizationEditsChanged();
    partial void OnEditOrgLegalIdChanged(string value) => NotifyOrganizationEditsChanged();

    partial void OnStoresSubTabChanged(int oldValue, int newValue)
    {
        OnPropertyChanged(nameof(IsStoresSubTab0));
        OnPropertyChanged(nameof(IsStoresSubTab1));
        OnPropertyChanged(nameof(IsStoresSubTab2));

        // Each sub-tab loads its list on first view, or again if it is still empty. Zones use the
        // default, non-forced fetch here.
        if (newValue == 0 && Stores.Count == 0)
            _ = LoadStoresAsync();
        if (newValue == 1 && StoreGroups.Count == 0)
            _ = LoadStoreGroupsAsync();
        if (newValue == 2 && Zones.Count == 0)
            _ = LoadZonesAsync();
    }

    /// <summary>Another window's change to the work status is applied to the field the user
    /// sees on it.</summary>
    private void OnWorkStatusChanged(string newStatus, WorkStatusOrigin origin)
    {
        // Changes published with the NativeApp origin are skipped. That is the origin
        // OnProfileSaved publishes, so this page's own saves are not applied back onto it.
        if (origin == WorkStatusOrigin.NativeApp) return;
        PatchFromServer(() =>
        {
            WorkStatus = newStatus;
            // The loaded profile is patched too, so it agrees with the field.
            if (LoadedProfile != null)
                LoadedProfile.WorkStatus = newStatus;
        });
    }

    /// <summary>
    /// ApiService.Instance also serves as the account deletion service.
    /// </summary>
    public MyProfileViewModel() : this(ApiService.Instance) { }

    public MyProfileViewModel(IAccountDeletionService accountDeletionService)
    {
        AccountDeletion = new AccountDeletionViewModel(accountDeletionService);

        // The organization editor, homed here rather than inside the Organizations toggle: it
        // is opened from a button and outlives the section being collapsed.
        AutoSave.Track("the organization",
            AutoSaveTrigger.Debounced,
            new[] { nameof(EditOrgName), nameof(EditOrgAddress), nameof(EditOrgContact), nameof(EditOrgLegalId) },
            () => HasUnsavedOrganizationEdits,
            CommitOrganizationAsync,
            ValidateOrganization);
        // The baseline is four empty fields, so an editor never opened has no unsaved edits.
        MarkOrganizationCommitted();

        // Start from the work status the application currently holds.
        PatchFromServer(() =>
        {
            var sharedStatus = WorkStatusService.Instance.Current;
            // An empty shared status leaves the form's current work status in place.
            if (!string.IsNullOrEmpty(sharedStatus))
                WorkStatus = sharedStatus;
        });

        // The exact delegate that was subscribed is kept. A later method-group conversion would
        // create a different delegate instance.
        _onWorkStatusChanged = OnWorkStatusChanged;
        WorkStatusService.Instance.Subscribe(_onWorkStatusChanged);
    }

    private readonly Action<string, WorkStatusOrigin> _onWorkStatusChanged;

    public async Task LoadAsync()
    {
        IsLoading = true;
        FormError = null;

        var user = AuthService.Instance.CurrentUser;
        if (user != null)
        {
            UserProfileDetail? profile = null;
            try
            {
                profile = await ApiService.Instance.GetUserProfileAsync(user.UserId);
                // A successful load clears the earlier failure message.
                ProfileDocumentUnavailable = null;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Profile", "Loading the signed-in user's profile failed", ex);
                ProfileDocumentUnavailable = "Your profile didn't load, so saving it would overwrite what the server holds — reopen the page to try again.";
                FormError = $"Could not load your profile: {ex.Message} Profile fields are not being saved — reopen the page to try again.";
            }

            // On failure the previously loaded profile, if any, is kept.
            if (profile != null)
                LoadedProfile = profile;

            // Account claims are applied first and the API profile over them, so profile values
            // win where both set a field.
            PopulateFromServer(() =>
            {
                // User info from B2C
                UserId = user.UserId;
                FirstName = user.FirstName;
                LastName = user.LastName;
                LoginEmail = user.Email;
                Email = user.Email;
                OrganizationId = user.OrganizationId;
                // The expiry is shown in local time, in the current culture's general short
                // date/time pattern.
                TokenExpires = user.ExpiresOn.ToLocalTime().ToString("g");

                // Apply what the API holds on top.
                if (profile != null)
                    ApplyProfile(profile);
            });
        }

        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(HasProfilePicture));

        // The page's own spinner stops before the scoped lists load; those have their own loading
        // flags.
        IsLoading = false;

        // Load organizations and the active org's stores
        await LoadCurrentScopeAsync();

        await AccountDeletion.LoadAsync();

        // Edits from here on are the user's — autosave starts only now, after every load has
        // settled.
        AutoSave.Start();
    }

    /// <summary>
    /// After the profile is applied, its work status is published to the rest of the
    /// application and the shell avatar is updated.
    /// </summary>
    protected override void ApplyProfile(UserProfileDetail profile)
    {
        base.ApplyProfile(profile);

        WorkStatusService.Instance.Publish(WorkStatus, WorkStatusOrigin.Server);
        App.MainVm?.SetShellAvatar(profile.ProfilePictureUrl);
    }

    /// <summary>Announces the saved work status.</summary>
    protected override void OnProfileSaved(UserProfileDetail saved) =>
        WorkStatusService.Instance.Publish(saved.WorkStatus ?? WorkStatus, WorkStatusOrigin.NativeApp);

    protected override void OnProfilePictureChanged(string url) => App.MainVm?.ShellAvatarReplaced(url);
}
