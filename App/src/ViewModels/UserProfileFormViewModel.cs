using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Localization;
using App.Helpers;
using App.Models;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// The form a profile screen shows: the name, the email, the phone numbers,
/// the work status, the address, the job details, the language, the picture,
/// the current store and zone, and the home modules.
///
/// It is shared by both profile screens: the admin's Users page and the person's
/// own profile. Save the whole object back once loaded.
/// </summary>
public abstract partial class UserProfileFormViewModel : ObservableObject, IHasUnsavedEdits, IAutoSaveHost
{
    [NotifyPropertyChangedFor(nameof(HasProfilePicture))]
    [NotifyPropertyChangedFor(nameof(ProfilePictureDisplayUrl))]
    [NotifyPropertyChangedFor(nameof(CanRemoveProfilePicture))]
    [ObservableProperty] private string? _profilePictureUrl;

    /// <summary>
    /// Advanced every time the saved picture changes, so the URL shown is new to the
    /// image caches.
    /// </summary>
    private int _pictureVersion;

    [ObservableProperty] private bool _isUploadingPicture;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _formError;

    /// <summary>The profile last loaded from the server — everything it knew is carried back.</summary>
    protected UserProfileDetail? LoadedProfile;

    protected const string SignatureSeparator = "|~|";

    public static IReadOnlyList<string> WorkStatusVocabulary { get; } =
        new[] { "Active", "OnLeave", "SickLeave", "Vacation", "Suspended", "Terminated" };

    public static IReadOnlyList<string> DepartmentVocabulary { get; } =
        new[]
        {
            "Sales", "Marketing", "Engineering", "Operations", "Finance", "HumanResources",
            "CustomerService", "Management", "IT", "Legal", "Research", "Production", "Other"
        };

    /// <summary>The properties whose edits belong to the profile's autosave.</summary>
    private static readonly HashSet<string> EditableFields = new(StringComparer.Ordinal)
    {
        "FirstName", "LastName", "Email", "PersonalPhone", "WorkStatus", "IsActiveUser",
        "CompanyPhone", "Department", "OfficeLocation", "CountryIso", "City", "Province",
        "PostCode", "AddressLine1", "AddressLine2", "AddressLine3", "SelectedLanguage"
    };

    public bool HasProfilePicture => !string.IsNullOrWhiteSpace(ProfilePictureUrl);

    /// <summary>
    /// Version 0 shows the URL as stored; after that a version query is appended. Example:
    /// "a/p.jpg" at version 2 becomes "a/p.jpg?v=2", and "a/p.jpg?s=1" becomes
    /// "a/p.jpg?s=1&amp;v=2".
    /// </summary>
    public string? ProfilePictureDisplayUrl =>
        string.IsNullOrWhiteSpace(ProfilePictureUrl)
            ? null
            : _pictureVersion == 0
                ? ProfilePictureUrl
                : $"{ProfilePictureUrl}{(ProfilePictureUrl.Contains('?') ? '&' : '?')}v={_pictureVersion}";

    public IReadOnlyList<string> WorkStatuses => WorkStatusVocabulary;

    public IReadOnlyList<string> Departments => DepartmentVocabulary;

    public virtual string DisplayName => (FirstName + " " + LastName).Trim();

    /// <summary>
    /// An empty first name shows "?" and an empty last name adds nothing. Example: "Ann" "Lee"
    /// gives "AL", and "" "Lee" gives "?L".
    /// </summary>
    public virtual string Initials =>
        (FirstName.Length > 0 ? FirstName.Substring(0, 1) : "?")
        + (LastName.Length > 0 ? LastName.Substring(0, 1) : "");

    [ObservableProperty] private string _userId = "";
    [ObservableProperty] private string _organizationId = "";
    [ObservableProperty] private string _loginEmail = "";

    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _personalPhone = "";
    [ObservableProperty] private string _workStatus = "";
    [ObservableProperty] private bool _isActiveUser = true;

    [ObservableProperty] private string _companyPhone = "";
    [ObservableProperty] private string _department = "";
    [ObservableProperty] private string _officeLocation = "";

    [ObservableProperty] private string _countryIso = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _province = "";
    [ObservableProperty] private string _postCode = "";
    [ObservableProperty] private string _addressLine1 = "";
    [ObservableProperty] private string _addressLine2 = "";
    [ObservableProperty] private string _addressLine3 = "";

    [ObservableProperty] private Store? _selectedCurrentStore;
    [ObservableProperty] private ZoneInfo? _selectedCurrentZone;

    // The stores the platform reports, and the zones fetched for the selected store.
    public ObservableCollection<Store> CurrentScopeStores { get; } = [];
    public ObservableCollection<ZoneInfo> CurrentScopeZones { get; } = [];

    // Serializes every read and write of the Current scope (and its zone list).
    private readonly SemaphoreSlim _currentScopeLoad = new(1, 1);

    /// <summary>
    /// The picked store/zone last read from or written to the server; the location's
    /// dirty test compares against it.
    /// </summary>
    private string? _committedStoreId;
    private string? _committedZoneId;

    /// <summary>The profile fields, in a fixed order, as comparable text.</summary>
    private string[] _committedProfile = [];

    // MARK: - Unsaved edits

    /// <summary>One record per autosaved group of this screen's fields.</summary>
    public AutoSaveCoordinator AutoSave { get; }

    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

    protected UserProfileFormViewModel()
    {
        AutoSave = new AutoSaveCoordinator(this, logCategory: "Profile");
        // The profile fields save after a pause in typing; the store and zone save as soon as they
        // change.
        AutoSave.Track("your profile", AutoSaveTrigger.Debounced, EditableFields,
            isDirty: () => !ProfileFields().SequenceEqual(_committedProfile),
            commitAsync: CommitProfileAsync,
            validate: ValidateProfile);
        AutoSave.Track("your location", AutoSaveTrigger.Immediate,
            ["SelectedCurrentStore", "SelectedCurrentZone"],
            isDirty: () => SelectedCurrentStore?.Id != _committedStoreId
                        || SelectedCurrentZone?.Id != _committedZoneId,
            commitAsync: CommitCurrentScopeAsync,
            validate: ValidateCurrentScope);
        // Taken at construction so the empty starting form counts as committed rather than dirty.
        MarkProfileCommitted();
    }

    // MARK: - What the server holds, and what has been committed

    /// <summary>The form's fields in one fixed order, as text.</summary>
    private string[] ProfileFields() =>
    [
        FirstName.Trim(), LastName.Trim(), Email.Trim(), PersonalPhone.Trim(),
        WorkStatus, CompanyPhone.Trim(), Department, OfficeLocation.Trim(),
        CountryIso.Trim(), City.Trim(), Province.Trim(), PostCode.Trim(),
        AddressLine1.Trim(), AddressLine2.Trim(), AddressLine3.Trim(),
        IsActiveUser ? "active" : "inactive",
        // WriteInto writes the profile's language, so the record's dirty test has to
        // watch it.
        LanguageIsoField ?? ""
    ];

    private void MarkProfileCommitted() => _committedProfile = ProfileFields();

    /// <summary>Forget the pending edits: what the form shows now counts as committed.</summary>
    protected void AbandonProfileEdits()
    {
        // Both baselines move to what is on screen, so neither record stays dirty.
        MarkProfileCommitted();
        MarkScopeCommitted(SelectedCurrentStore?.Id, SelectedCurrentZone?.Id);
    }

    /// <summary>
    /// Set the fields from the server without those writes being edits — the screen is
    /// being populated rather than edited, and nothing has changed.
    /// </summary>
    protected void PopulateFromServer(Action populate)
    {
        // Writes made inside the suspension are not recorded as edits, and the baseline is then
        // reset to what was loaded.
        using (AutoSave.Suspend())
            populate();
        MarkProfileCommitted();
    }

    /// <summary>
    /// Set a newer picture of the same save's fields over what anyone has typed since,
    /// leaving that typing pending. A changed server value is adopted; a changed local
    /// one is left alone, and autosaves again.
    /// </summary>
    protected void PatchFromServer(Action populate)
    {
        // Taken before populating, so the comparison below can see exactly which fields the server
        // moved.
        var before = ProfileFields();
        using (AutoSave.Suspend())
            populate();
        var after = ProfileFields();

        // Only the positions whose value the populate step changed take the server's value as the
        // new baseline; every other position keeps its old baseline. Example: baseline FirstName
        // "Ann", the user has typed "Anna", and the patch moves City from "Oslo" to "Bergen".
        // City's baseline becomes "Bergen", FirstName stays "Ann", so the typing remains dirty and
        // autosaves again.
        var committed = (string[])_committedProfile.Clone();
        for (var i = 0; i < after.Length; i++)
            if (!string.Equals(after[i], before[i], StringComparison.Ordinal))
                committed[i] = after[i];
        _committedProfile = committed;
    }

    #region Fields -> form

    protected virtual void ApplyProfile(UserProfileDetail profile)
    {
        var p = profile.PersonalInformation;
        if (p != null)
        {
            // An empty name or email from the server keeps what the form already has. The other
            // fields are overwritten, blank included.
            if (!string.IsNullOrEmpty(p.FirstName)) FirstName = p.FirstName!;
            if (!string.IsNullOrEmpty(p.LastName)) LastName = p.LastName!;
            if (!string.IsNullOrEmpty(p.Email)) Email = p.Email!;
            PersonalPhone = p.PhoneNumber ?? "";
            IsActiveUser = p.Active;
            ApplyLanguage(p.LanguageIso);
        }
        // The top-level email is applied after the personal one and wins when both are set.
        if (!string.IsNullOrEmpty(profile.Email)) Email = profile.Email!;
        WorkStatus = profile.WorkStatus ?? "";
        ProfilePictureUrl = profile.ProfilePictureUrl;

        var a = profile.UserMainAddress;
        if (a != null)
        {
            CountryIso = a.CountryIso ?? "";
            City = a.City ?? "";
            Province = a.Province ?? "";
            PostCode = a.PostCode ?? "";
            AddressLine1 = a.AddressLine1 ?? "";
            AddressLine2 = a.AddressLine2 ?? "";
            AddressLine3 = a.AddressLine3 ?? "";
        }

        var j = profile.JobInformation;
        if (j != null)
        {
            CompanyPhone = j.CompanyPhone ?? "";
            Department = j.CompanyDepartment ?? "";
            OfficeLocation = j.OfficeLocation ?? "";
        }

        // The computed properties are raised once all fields are in place.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(HasProfilePicture));
    }

    #endregion

    #region Form -> profile

    protected virtual void WriteInto(UserProfileDetail profile)
    {
        profile.PersonalInformation ??= new UserPersonalInformation();
        profile.PersonalInformation!.FirstName = FirstName.Trim();
        profile.PersonalInformation.LastName = LastName.Trim();
        profile.PersonalInformation.Email = Email;
        profile.PersonalInformation.PhoneNumber = Blank(PersonalPhone);
        profile.PersonalInformation.Active = IsActiveUser;
        profile.PersonalInformation.LanguageIso = LanguageIsoField;
        profile.Email = Email;
        profile.WorkStatus = Blank(WorkStatus);

        profile.UserMainAddress ??= new UserProfileAddress();
        profile.UserMainAddress!.CountryIso = Blank(CountryIso);
        profile.UserMainAddress.City = Blank(City);
        profile.UserMainAddress.Province = Blank(Province);
        profile.UserMainAddress.PostCode = Blank(PostCode);
        profile.UserMainAddress.AddressLine1 = Blank(AddressLine1);
        profile.UserMainAddress.AddressLine2 = Blank(AddressLine2);
        profile.UserMainAddress.AddressLine3 = Blank(AddressLine3);

        profile.JobInformation ??= new UserJobInformation();
        profile.JobInformation!.CompanyPhone = Blank(CompanyPhone);
        profile.JobInformation.CompanyDepartment = Blank(Department);
        profile.JobInformation.OfficeLocation = Blank(OfficeLocation);
    }

    /// <summary>
    /// Whitespace-only becomes null and anything else is trimmed. Example: "  " becomes null, and "
    /// Oslo " becomes "Oslo".
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    #endregion

    #region Save (and the current scope)

    /// <summary>
    /// Set while the form holds a document the server never handed back, so saves are
    /// refused with this message until the screen has been closed and reopened.
    /// Touching any other field would otherwise send that whole document and overwrite
    /// whatever is there.
    /// </summary>
    protected string? ProfileDocumentUnavailable { get; set; }

    /// <summary>Check an edited profile. The first problem wins and keeps its wording.</summary>
    private string? ValidateProfile()
    {
        // The unavailable-document message comes first, so it is shown even when other checks
        // would also fail.
        if (ProfileDocumentUnavailable is { } unavailable)
            return unavailable;
        if (string.IsNullOrWhiteSpace(FirstName))
            return "First name is required.";
        if (string.IsNullOrEmpty(UserId))
            return "This profile has no user id — nothing to save against.";
        return null;
    }

    /// <summary>
    /// The whole profile, as saving sends it: rebuilt from what the screen holds, so a
    /// profile the server never handed back still goes out complete. What was sent
    /// becomes the committed state.
    /// </summary>
    private async Task CommitProfileAsync()
    {
        // With nothing loaded, a fresh document is built from the ids alone. WriteInto then fills
        // in every field the form owns.
        var profile = LoadedProfile ?? new UserProfileDetail
        {
            UserId = UserId,
            OrganizationId = OrganizationId,
            Email = Email
        };
        WriteInto(profile);
        StampPictureOnOutgoing(profile);

        // Captured before the await, so anything typed while the save is in flight differs from
        // this baseline and stays pending.
        var sent = ProfileFields();
        var saved = await SaveProfileAsync(profile);
        // A null answer falls back to the document that was sent, so LoadedProfile is never
        // cleared by a save.
        LoadedProfile = saved ?? profile;
        // The server's answer may carry another picture URL; the form's picture wins so the next
        // save does not send that one back.
        StampPictureOnOutgoing(LoadedProfile);
        // The baseline is what was sent, not what the form holds now.
        _committedProfile = sent;
        OnProfileSaved(saved ?? profile);
    }

    /// <summary>The picture always goes out as the form last knew it.</summary>
    private void StampPictureOnOutgoing(UserProfileDetail profile) =>
        profile.ProfilePictureUrl = ProfilePictureUrl;

    /// <summary>Called after a save has gone through.</summary>
    protected virtual void OnProfileSaved(UserProfileDetail saved) { }

    /// <summary>Sends the profile; a screen may save through another call.</summary>
    protected virtual Task<UserProfileDetail?> SaveProfileAsync(UserProfileDetail profile) =>
        ApiService.Instance.UpdateUserProfileAsync(UserId, profile);
    #endregion

    #region Profile picture

    /// <summary>Reads the profile this screen shows.</summary>
    protected virtual Task<UserProfileDetail?> ReadProfileAsync() =>
        ApiService.Instance.GetUserProfileAsync(UserId);

    /// <summary>
    /// The whole picture change is this one call: everything else of the profile is its
    /// own autosave.
    /// </summary>
    protected virtual Task<UserProfileDetail?> StorePictureAsync(byte[] jpeg) =>
        ApiService.Instance.UploadProfilePictureAsync(UserId, jpeg);

    /// <summary>Removing the picture is also its own call.</summary>
    protected virtual Task<UserProfileDetail?> DeletePictureAsync() =>
        ApiService.Instance.DeleteProfilePictureAsync(UserId);

    /// <summary>
    /// Pick, re-encode and upload a new picture, apart from the profile's autosave.
    /// </summary>
    [RelayCommand]
    protected async Task ChangeProfilePictureAsync()
    {
        AppLog.Instance.Info("Profile", "Change profile picture requested");
        if (string.IsNullOrEmpty(UserId))
        {
            FormError = "This profile has no user id — cannot upload a picture.";
            return;
        }

        try
        {
            // Desktop uses the main window and single-view uses the top level of its view. Any
            // other lifetime gets no picker.
            TopLevel? top = Application.Current?.ApplicationLifetime switch
            {
                IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow,
                ISingleViewApplicationLifetime { MainView: { } view } => TopLevel.GetTopLevel(view),
                _ => null
            };
            if (top == null)
            {
                FormError = "Cannot open a file picker on this platform.";
                AppLog.Instance.Warn("Profile", "No top-level window; cannot open the file picker");
                return;
            }

            var picker = top.StorageProvider;
            var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select profile picture",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Images")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"]
                    }
                ]
            });

            // A null or empty result means the picker was dismissed; nothing is changed or
            // reported.
            if (files is not { Count: > 0 })
                return;  // cancelled

            var selectedFile = files[0];

            byte[] imageBytes;
            using (var stream = await selectedFile.OpenReadAsync())
            {
                var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                imageBytes = ms.ToArray();
            }

            FormError = null;
            IsUploadingPicture = true;
            // The picked file goes out re-encoded as a JPEG. Undecodable bytes come back
            // untouched, so the JPEG check below rejects them.
            var jpeg = await Task.Run(() => ImageHelper.CompressForStorage(imageBytes));
            // Files shorter than two bytes fail this test too.
            if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)  // JPEG magic
            {
                FormError = $"'{selectedFile.Name}' is not an image this app can read. Try a JPG or PNG.";
                AppLog.Instance.Warn("Profile", $"Could not re-encode {selectedFile.Name} as JPEG");
                return;
            }

            AppLog.Instance.Info("Profile",
                $"Uploading profile picture ({imageBytes.Length} bytes picked, {jpeg.Length} bytes sent)");

            // A queued autosave goes out first, so it cannot carry the old picture over
            // the new one.
            await AutoSave.FlushAsync();
            // A null answer from the store call throws here and takes the catch path, which
            // re-reads the picture.
            using (AutoSave.Suspend())
                ApplyStoredProfilePicture((await StorePictureAsync(jpeg))!.ProfilePictureUrl);
            // Any save that runs now stamps the new URL.
            await AutoSave.FlushAsync();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Profile", "Profile picture upload failed", ex);
            FormError = "Could not save the picture. " + ex.Message;
            // The file may have been stored with its answer lost. Re-read so the screen
            // matches what actually happened; a picture that was not stored stays as it was.
            await ResyncProfilePictureAsync();
        }
        finally
        {
            IsUploadingPicture = false;
        }
    }

    /// <summary>
    /// Fetch the profile and take its picture URL from it. Best-effort: when this cannot
    /// be read either, the form is left as it is.
    /// </summary>
    private async Task ResyncProfilePictureAsync()
    {
        try
        {
            // A null profile leaves the picture as it is.
            if (await ReadProfileAsync() is { } profile)
                ApplyStoredProfilePicture(profile.ProfilePictureUrl);
        }
        catch (Exception ex)
        {
            AppLog.Instance.Warn("Profile", $"Could not re-read the profile picture: {ex.Message}");
        }
    }

    /// <summary>True when there is a picture to remove and no upload is running.</summary>
    public bool CanRemoveProfilePicture => HasProfilePicture && !IsUploadingPicture;

    /// <summary>
    /// Removing the picture is its own action, outside the profile's autosave.
    /// </summary>
    [RelayCommand]
    protected async Task RemoveProfilePictureAsync()
    {
        if (!HasProfilePicture)
            return;
        if (string.IsNullOrEmpty(UserId))
        {
            FormError = "This profile has no user id — cannot remove the picture.";
            return;
        }

        try
        {
            FormError = null;
            IsUploadingPicture = true;

            // The last save's autosave may still be queued behind this, and its record
            // carries the picture the platform is about to delete.
            await AutoSave.FlushAsync();
            using (AutoSave.Suspend())
            {
                var profile = await DeletePictureAsync();
                if (LoadedProfile != null)
                    LoadedProfile.ProfilePictureUrl = profile!.ProfilePictureUrl;
                ApplyStoredProfilePicture(profile!.ProfilePictureUrl);
            }
            // Same as after an upload: any save that runs now stamps the URL the delete returned.
            await AutoSave.FlushAsync();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Profile", "Removing the profile picture failed", ex);
            FormError = "Could not remove the picture. " + ex.Message;
            // As on upload: the platform's answer may have been lost without saying
            // whether the picture was deleted.
            await ResyncProfilePictureAsync();
        }
        finally
        {
            IsUploadingPicture = false;
        }
    }

    /// <summary>
    /// Images are remembered by name, so the cached entries for the old and the new URL
    /// are dropped, and the bumped version makes the URL shown new.
    /// </summary>
    private void ApplyStoredProfilePicture(string? url)
    {
        // Both ends: the file just replaced, and the one that is gone.
        AvatarImage.Invalidate(ProfilePictureUrl);
        AvatarImage.Invalidate(url);
        ProfilePictureUrl = url;
        if (LoadedProfile != null)
            LoadedProfile.ProfilePictureUrl = url;
        // Bumping even when the URL is unchanged gives the display URL a new query, so a file
        // replaced under the same name is fetched again.
        _pictureVersion++;
        // These depend on the private version or on the URL, so they are raised by hand.
        OnPropertyChanged(nameof(ProfilePictureDisplayUrl));
        OnPropertyChanged(nameof(HasProfilePicture));
        OnPropertyChanged(nameof(CanRemoveProfilePicture));
        OnProfilePictureChanged(url);
    }

    /// <summary>Lets a screen react when the stored picture changes.</summary>
    protected virtual void OnProfilePictureChanged(string? url) { }

    /// <summary>
    /// CanRemoveProfilePicture also depends on the upload flag, so it is raised whenever that flag
    /// changes.
    /// </summary>
    partial void OnIsUploadingPictureChanged(bool value) =>
        OnPropertyChanged(nameof(CanRemoveProfilePicture));
    #endregion

    #region Current scope

    /// <summary>
    /// Load the stores and select the profile's assigned store/zone.
    /// Serialized and race-guarded: a reload started while an older one is still
    /// mid-flight (e.g. from a remote sync) could interleave its two steps with
    /// the older load and restore a stale picker selection.
    /// </summary>
    protected async Task LoadCurrentScopeAsync()
    {
        // Taken before suspending autosave and held for the whole load, so two loads cannot
        // interleave their store and zone steps.
        await _currentScopeLoad.WaitAsync();
        // While suspended, the picker writes below are not edits, and the store-change handler
        // returns early instead of starting its own zone reload.
        using var populating = AutoSave.Suspend();
        try
        {
            try
            {
                var stores = await ApiService.Instance.GetStoresAsync();
                CurrentScopeStores.Clear();
                foreach (var store in stores)
                    CurrentScopeStores.Add(store);

                // A stored store/zone only counts when it belongs to this form's organization; a
                // blank scope organization also counts as foreign and leaves both pickers empty.
                var scopeIsOurs = !string.IsNullOrEmpty(LoadedProfile?.CurrentScopeOrganizationId)
                               && LoadedProfile!.CurrentScopeOrganizationId == OrganizationId;
                var storeId = scopeIsOurs ? LoadedProfile?.CurrentStoreId : null;
                // A stored id missing from the list leaves the picker empty rather than failing.
                SelectedCurrentStore = storeId == null
                    ? null
                    : CurrentScopeStores.FirstOrDefault(s => s.Id == storeId);

                // Awaited so the zone list exists before the stored zone id is matched against it.
                await ReloadZonesForSelectedStoreAsync();
                var zoneId = scopeIsOurs ? LoadedProfile?.CurrentZoneId : null;
                SelectedCurrentZone = zoneId == null
                    ? null
                    : CurrentScopeZones.FirstOrDefault(z => z.Id == zoneId);

                // The baseline is what the pickers actually show, so a stored id that matched
                // nothing does not make the location dirty.
                MarkScopeCommitted(SelectedCurrentStore?.Id, SelectedCurrentZone?.Id);
            }
            catch (Exception ex)
            {
                FormError = "Could not load stores: " + ex.Message;
            }
        }
        finally
        {
            _currentScopeLoad.Release();
        }
    }

    /// <summary>Reload the Current scope zone list for the selected store.</summary>
    private async Task ReloadZonesForSelectedStoreAsync()
    {
        try
        {
            var storeId = SelectedCurrentStore?.Id;
            // With no store picked, the zone list empties without a server call.
            var zones = string.IsNullOrEmpty(storeId)
                ? new List<ZoneInfo>()
                : await ApiService.Instance.GetZonesAsync(storeId);
            // A reply for a store that is no longer selected is dropped; the newer pick's reload fills the list.
            if (SelectedCurrentStore?.Id != storeId)
                return;
            // Clearing and refilling the list is not recorded as an edit.
            using (AutoSave.Suspend())
            {
                CurrentScopeZones.Clear();
                foreach (var zone in zones)
                    CurrentScopeZones.Add(zone);
            }
        }
        catch (Exception ex)
        {
            FormError = "Could not load zones: " + ex.Message;
        }
    }

    /// <summary>
    /// Only a pick made while autosave is live gets here. The zone is cleared quietly, and the
    /// store change alone is the edit.
    /// </summary>
    partial void OnSelectedCurrentStoreChanged(Store? value)
    {
        if (AutoSave.IsSuspended)
            return;
        using (AutoSave.Suspend())
            SelectedCurrentZone = null;
        // Not awaited; a failure surfaces through FormError in the reload itself.
        _ = ReloadZonesForSelectedStoreAsync();
    }

    /// <summary>Remember the store and zone last read from or written to the server.</summary>
    private void MarkScopeCommitted(string? storeId, string? zoneId)
    {
        _committedStoreId = storeId;
        _committedZoneId = zoneId;
    }

    private string? ValidateCurrentScope() =>
        !string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(OrganizationId)
            ? null
            : "This profile has no user id — nothing to save the location against.";

    private async Task CommitCurrentScopeAsync()
    {
        var storeId = SelectedCurrentStore?.Id;
        var zoneId = SelectedCurrentZone?.Id;
        // A null answer becomes an exception, so the baseline below is never moved and the
        // location stays dirty.
        var result = await ApiService.Instance.SetCurrentScopeAsync(OrganizationId, UserId, storeId, zoneId)
                     ?? throw new InvalidOperationException("the platform did not accept it");

        // The server's answer is the truth, so carry it exactly.
        if (LoadedProfile != null)
        {
            LoadedProfile.CurrentStoreId = result.CurrentStoreId;
            LoadedProfile.CurrentStoreName = result.CurrentStoreName;
            LoadedProfile.CurrentZoneId = result.CurrentZoneId;
            LoadedProfile.CurrentZoneName = result.CurrentZoneName;
            LoadedProfile.CurrentScopeOrganizationId = result.CurrentScopeOrganizationId;
            LoadedProfile.CurrentScopeUpdatedAt = result.CurrentScopeUpdatedAt;
        }
        // The baseline follows the ids the server answered with rather than the ids that were
        // sent.
        MarkScopeCommitted(result.CurrentStoreId, result.CurrentZoneId);
    }

    /// <summary>
    /// Clear the picked store and zone, and save that at once.
    /// </summary>
    [RelayCommand]
    protected async Task ClearCurrentScopeAsync()
    {
        // Suspended so clearing the store does not start a zone reload; the flush then sends the
        // cleared pair, which now differs from the baseline.
        using (AutoSave.Suspend())
        {
            SelectedCurrentStore = null;
            SelectedCurrentZone = null;
            CurrentScopeZones.Clear();
        }
        await AutoSave.FlushAsync();
    }

    #endregion

    #region Language

    /// <summary>
    /// Shared by every page. Adding a language is an
    /// <see cref="SupportedLanguages.Offered"/> entry plus its strings. The first entry
    /// is System Default.
    /// </summary>
    internal static readonly IReadOnlyList<LanguageChoice> AllChoices =
        new[] { LanguageChoice.CreateSystemDefault() }
            .Concat(SupportedLanguages.Offered.Select(LanguageChoice.ForLanguage))
            .ToArray();

    /// <summary>The languages offered in the dropdown, System Default first.</summary>
    public IReadOnlyList<LanguageChoice> LanguageChoices => AllChoices;

    /// <summary>
    /// A dropdown row: the BCP-47 tag it returns, and the text shown. System
    /// Default is the one row whose <see cref="Tag"/> is null — the absence of
    /// a user language, not a language.
    /// </summary>
    public sealed class LanguageChoice : ObservableObject
    {
        private readonly string? _labelKey;
        private readonly string? _fixedLabel;

        private LanguageChoice(string? tag, string? labelKey, string? fixedLabel)
        {
            Tag = tag;
            _labelKey = labelKey;
            _fixedLabel = fixedLabel;
        }

        public string? Tag { get; }

        /// <summary>
        /// System Default follows the current UI language; every other row shows its fixed endonym.
        /// </summary>
        public string? Label => _labelKey != null ? Localizer.Instance[_labelKey] : _fixedLabel;

        public override string? ToString() => Label;

        internal static LanguageChoice ForLanguage(SupportedLanguage language) =>
            new(language.Tag, null, language.Endonym);

        internal static LanguageChoice CreateSystemDefault()
        {
            var choice = new LanguageChoice(null, labelKey: "Language_SystemDefault", fixedLabel: null);
            // This choice lives for the whole session and holds no reference to any
            // widget, so the subscription is fine to leave in place.
            Localizer.Instance.LanguageChanged += (_, _) => choice.OnPropertyChanged(nameof(Label));
            return choice;
        }
    }

    public LanguageChoice? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Null neither marks the language touched nor applies anything, so the loaded value
            // still goes out.
            if (value == null)
            {
                _selectedLanguage = null;
                OnPropertyChanged();
                return;
            }

            _selectedLanguage = value;
            // From here on the record carries the picker's tag, null for System Default, instead
            // of the loaded value.
            _languageTouched = true;
            OnPropertyChanged();

            // Applied the moment it is picked.
            if (!AppliesLanguageToThisDevice) return;
            // System Default removes the stored preference rather than storing a tag.
            if (value.Tag == null)
                PreferencesService.Instance.Remove("language");
            else
                PreferencesService.Instance.SetString("language", value.Tag);
            Localizer.Instance.SetLanguage(value.Tag);
        }
    }

    /// <summary>
    /// Whether picking a Language also restyles the app and stores it as this
    /// device's preference. Only the signed-in user's own profile screen does:
    /// in an admin's users page the person being edited is not the one on the
    /// device, and their choice is carried to their devices by the profile
    /// itself.
    /// </summary>
    protected virtual bool AppliesLanguageToThisDevice => false;

    private LanguageChoice? _selectedLanguage;
    private string? _loadedLanguageIso;
    private bool _languageTouched;

    /// <summary>What the profile record carries for the language.</summary>
    private string? LanguageIsoField => _languageTouched
        ? SelectedLanguage?.Tag
        // Untouched, what was loaded goes straight back unchanged — even one the
        // picker has no row for.
        : _loadedLanguageIso;

    private void ApplyLanguage(string? languageIso)
    {
        var previouslyTouched = _languageTouched;
        // A blank language is kept as null, so it goes back as null.
        _loadedLanguageIso = string.IsNullOrWhiteSpace(languageIso) ? null : languageIso;
        // A newly loaded record starts untouched, so its own value is what the save sends.
        _languageTouched = false;

        var tag = LanguageSelection.ResolveFromProfile(languageIso);
        // With no row for the resolved tag, the first row, System Default, is shown.
        SetSelectedLanguageWithoutApplying(
            LanguageChoices.FirstOrDefault(c => c.Tag == tag) ?? LanguageChoices[0]);

        // Opening the own profile's Language dropdown must not silently start
        // overriding the device language with a value no precedence chain asked
        // for. Applying only happens when the page had never been told about a
        // language before (a page reuses its instance across visits), and the
        // tag changes nothing when it is the running one.
        //
        // AppliesLanguageToThisDevice on top of that: on the users page a record
        // that arrived without a language would otherwise repaint the admin's whole
        // app — the override has to follow a user asking for one.
        if (!AppliesLanguageToThisDevice || previouslyTouched
            || tag is null || App.RequestedLanguage != null
            || tag == Localizer.Instance.CurrentLanguage) return;

        PreferencesService.Instance.SetString("language", tag);
        Localizer.Instance.SetLanguage(tag);
    }

    private void SetSelectedLanguageWithoutApplying(LanguageChoice choice)
    {
        // Bypasses the setter, so showing the loaded language neither marks it touched nor writes
        // device preferences.
        if (ReferenceEquals(_selectedLanguage, choice)) return;
        _selectedLanguage = choice;
        OnPropertyChanged(nameof(SelectedLanguage));
    }

    #endregion

    #region Home modules

    private ModulePickerViewModel? _moduleEditor;

    [ObservableProperty] private bool _isModulesSectionOpen;
    [ObservableProperty] private bool _isLoadingModules;
    [ObservableProperty] private string? _modulesErrorMessage;

    public ModulePickerViewModel ModuleEditor =>
        _moduleEditor ??= new ModulePickerViewModel(ApplyModulePlacementAsync);

    partial void OnIsModulesSectionOpenChanged(bool value)
    {
        // Reloaded every time the section opens, so the editor starts from the server's current
        // placement.
        if (value)
            _ = LoadModulesAsync();
    }

    /// <summary>
    /// Drawn from the <i>shared</i> registry, so a module that has just been registered
    /// arrives here with no change to this file.
    /// </summary>
    private static IEnumerable<ModuleTile> AvailableModules() => ModuleRegistry.All;

    /// <summary>The module placement the server last reported.</summary>
    private List<string> _storedDashboardModules = [];
    private List<string>? _storedNavModules;

    /// <summary>The account a module screen is editing — its own in this page's base class, another's in the Users page.</summary>
    protected virtual string? ModulesUserId => LoadedProfile?.UserId;

    private async Task LoadModulesAsync()
    {
        var userId = ModulesUserId;
        if (string.IsNullOrEmpty(userId))
            return;
        IsLoadingModules = true;
        ModulesErrorMessage = null;
        try
        {
            var organizationId = ApiService.Instance.GetOrganizationId();
            var placement = await ApiService.Instance.GetDashboardModulesAsync(organizationId, userId);
            // With no placement read, the editor is never opened, so nothing can be saved over an
            // unknown list.
            if (placement == null)
            {
                ModulesErrorMessage = "These modules could not be read, so they cannot be changed here.";
                return;
            }
            // A missing dashboard list becomes empty, while a missing nav list stays null.
            _storedDashboardModules = placement.Modules ?? [];
            _storedNavModules = placement.NavModules;

            await ModuleEditor.OpenAsync(AvailableModules(), _storedDashboardModules, _storedNavModules);
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Users", "Reading a user's module placement failed", ex);
            ModulesErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingModules = false;
        }
    }

    /// <summary>
    /// Returns null on success and otherwise the message to show.
    /// </summary>
    private async Task<string?> ApplyModulePlacementAsync(IEnumerable<string> moduleIds, IEnumerable<string> navModuleIds)
    {
        var userId = ModulesUserId;
        if (string.IsNullOrEmpty(userId))
            return "This profile has not finished loading.";
        // Materialized before the await, so the lists sent are fixed at call time.
        var modules = moduleIds.ToList();
        List<string> navModules = navModuleIds.ToList();
        try
        {
            var organizationId = ApiService.Instance.GetOrganizationId();
            var saved = await ApiService.Instance.SetDashboardModulesAsync(organizationId, userId, modules, navModules);
            if (saved == null)
                return "The change could not be saved.";
            _storedDashboardModules = saved.Modules ?? [];
            _storedNavModules = saved.NavModules;
            await RefreshOwnSelectionIfSelfAsync(userId);
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Users", "Saving a user's module placement failed", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// Editing your own placement has to show up when you go back to the dashboard, and
    /// that screen reads the list it was handed rather than the server — see
    /// <see cref="DashboardModuleSelection.RefreshAsync"/>.
    /// </summary>
    private static async Task RefreshOwnSelectionIfSelfAsync(string? userId)
    {
        if (ShouldRefreshOwnSelection(userId, AuthService.Instance.CurrentUser?.UserId) is false)
            return;
        try
        {
            await DashboardModuleSelection.Instance.RefreshAsync();
        }
        catch (Exception ex)
        {
            // The save did land; only the page waiting behind it is stale, and the next
            // visit to it reloads from the server anyway.
            AppLog.Instance.Warn("Users", $"Saved the module placement but could not refresh the dashboard: {ex.Message}");
        }
    }

    /// <summary>
    /// Both ids must be non-blank and match exactly. Example: "u1" and "U1" do not match.
    /// </summary>
    internal static bool ShouldRefreshOwnSelection(string? editedUserId, string? signedInUserId) =>
        !string.IsNullOrWhiteSpace(signedInUserId)
        && !string.IsNullOrWhiteSpace(editedUserId)
        && string.Equals(signedInUserId, editedUserId, StringComparison.Ordinal);

    #endregion
}
