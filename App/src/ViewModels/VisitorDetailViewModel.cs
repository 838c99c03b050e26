/*
 * Backs the visitor detail page, both for editing an existing VisitorProfile and for entering a
 * new one. LoadAsync fills the organization, store, device and user lists, patches the record from
 * the server, copies it into the bound properties and resolves the store, zone and device pickers,
 * then takes a VisitorSnapshot baseline. Edits to an existing record are compared with that
 * baseline and written back by CommitVisitorAsync through the AutoSaveCoordinator, while a new
 * visitor is sent only by CreateVisitorAsync. Refreshes and pushed notifications rewrite fields
 * inside AutoSave.Suspend scopes and then re-baseline, so remote values do not read as edits.
 * Photo capture, ID-card scanning with text recognition and an NFC chip read, documents and
 * check-in/out sit alongside.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Helpers;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.DeviceServices;
using Material.Icons;

namespace App.ViewModels
{
    public partial class VisitorDetailViewModel : ObservableObject, IRoutable, ISignalRPatchable, IRefreshable, IAutoSaveHost, IHasUnsavedEdits, IHeaderActionHost
    {
        /// <summary>
        /// The record being edited, null only when the parameterless constructor was used.
        /// LoadAsync, ApplyEdits and ApplyNotification write into this same instance, so the
        /// caller's object changes too. It is also the object sent by UpdateVisitorAsync and the
        /// fallback source for PendingPhoto and the Pending*Id properties.
        /// </summary>
        private readonly VisitorProfile? _existing;
        private readonly bool _isCreating;
        /// <summary>
        /// True only while LoadAsync runs. It makes the store, zone and device change hooks return
        /// early, so picker resolution neither reloads zones nor resets the unresolved flags. It
        /// also lets LoadZonesAsync accept a reply even when SelectedStore does not yet match.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Set by ResolvePickersAsync when the record names a store, zone or device that the loaded
        /// list lacks. While a flag is set, the matching Pending*Id property reports the record's
        /// id instead of the empty picker. A user pick through the change hooks clears the flags.
        /// </summary>
        private bool _storeUnresolved;
        private bool _zoneUnresolved;
        private bool _deviceUnresolved;

        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string? _errorMessage;
        /// <summary>
        /// Picker selections. Changes to store, zone, device and host run the partial hooks further
        /// down, and with the organization and photo they form the immediate autosave surface.
        /// </summary>
        [ObservableProperty] private Store? _selectedStore;
        [ObservableProperty] private ZoneInfo? _selectedZone;
        [ObservableProperty] private DeviceRecord? _selectedDevice;
        [ObservableProperty] private Organization? _selectedOrganization;
        [ObservableProperty] private bool _isCreatingNewOrganization;
        [ObservableProperty] private UserProfileShort? _selectedHost;

        [ObservableProperty] private string _statusMessage = "";

        /// <summary>
        /// Base64 photo shown on screen. Null means PendingPhoto and PhotoBase64 fall back to the
        /// record's photo.
        /// </summary>
        [ObservableProperty] private string? _visitorPhotoBase64;
        [ObservableProperty] private bool _hasVisitorPhoto;
        [ObservableProperty] private bool _isCapturing;

        [ObservableProperty] private bool _isOcrProcessing;
        [ObservableProperty] private string? _scanStatusText;

        [ObservableProperty] private bool _isNfcScanning;
        [ObservableProperty] private string? _nfcStatusText;

        /// <summary>
        /// Latest captured or picked image after compression. It is used for the base64 conversion
        /// and as the input to text recognition, and RemovePhoto clears it.
        /// </summary>
        private byte[]? _capturedPhotoBytes;
        /// <summary>
        /// Token source for the current chip read; ReadNfcChipAsync replaces it on each call.
        /// </summary>
        private CancellationTokenSource? _nfcCts;

        /// <summary>
        /// Edited text fields. PopulateFromExisting and ApplyNotification turn null into "" here,
        /// so they compare cleanly against the baseline.
        /// </summary>
        [ObservableProperty] private string _visitorFirstName = "";
        [ObservableProperty] private string _visitorLastName = "";
        [ObservableProperty] private string _visitorPhone = "";
        [ObservableProperty] private string _visitorEmail = "";
        [ObservableProperty] private string _visitorCompany = "";

        [ObservableProperty] private string _hostFirstName = "";
        [ObservableProperty] private string _hostLastName = "";
        [ObservableProperty] private string _hostPhone = "";
        [ObservableProperty] private string _hostEmail = "";

        [ObservableProperty] private string _visitDate = "";
        [ObservableProperty] private string _visitPurpose = "";
        [ObservableProperty] private string _visitorCode = "";

        /// <summary>
        /// Picker sources, filled by LoadAsync and sorted by name.
        /// </summary>
        public ObservableCollection<Store> Stores { get; } = new();
        public ObservableCollection<ZoneInfo> Zones { get; } = new();
        public ObservableCollection<DeviceRecord> Devices { get; } = new();

        /// <summary>
        /// Every device returned by GetDevicesAsync. FilterDevices narrows it into Devices by the
        /// selected store and zone, which is the only place Devices is filled.
        /// </summary>
        private readonly List<DeviceRecord> _allDevices = new();

        public ObservableCollection<Organization> Organizations { get; } = new();

        /// <summary>
        /// Inputs for the inline organization form, used by CreateNewOrganizationAsync and cleared
        /// after a successful create or when the form is closed.
        /// </summary>
        [ObservableProperty] private string _newOrgName = "";
        [ObservableProperty] private string _newOrgAddress = "";
        [ObservableProperty] private string _newOrgContact = "";
        [ObservableProperty] private string _newOrgLegalId = "";

        /// <summary>
        /// Host candidates for SelectedHost, loaded without inactive profiles.
        /// </summary>
        public ObservableCollection<UserProfileShort> OrgUsers { get; } = new();

        public ObservableCollection<VisitorEvent> Events { get; } = new();

        public ObservableCollection<VisitorDocumentItem> Documents { get; } = new();

        [ObservableProperty]
        private bool _isUploadingDocument;

        [ObservableProperty]
        private string? _documentStatusText;

        // ---- Autosave ----------------------------------------------------
        //
        // Saves are diff-driven and optimistic, with no busy gate. On a failed
        // save the edited value stays on screen and the baseline is left unchanged.
        private readonly record struct VisitorSnapshot(
            string FirstName, string LastName, string? Phone, string? Email,
            string? HostFirstName, string? HostLastName, string? HostPhone, string? HostEmail,
            string? VisitDate, string? Purpose,
            string? OrganizationId, string? Company, string StoreId, string? ZoneId, string? DeviceId,
            string? Photo);

        /// <summary>
        /// Baseline of the last loaded or saved state. It stays null until LoadAsync finishes for
        /// an existing record, and both dirty checks return false while it is null, so a visitor
        /// being created never looks dirty.
        /// </summary>
        VisitorSnapshot? _committed;

        public RouteInfo Route { get; }

        public AutoSaveCoordinator AutoSave { get; }

        public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

        /// <summary>
        /// Registers two surfaces that share one commit and one validator: the free-text fields
        /// save after a debounce, and the pickers and photo save immediately. CommitVisitorAsync
        /// sends the whole snapshot, so a commit from either surface also saves pending edits from
        /// the other. Only the editing constructor calls this.
        /// </summary>
        private void TrackAutoSaveSurfaces() {
            AutoSave
                .Track("the visitor", AutoSaveTrigger.Debounced,
                    [nameof(VisitorFirstName), nameof(VisitorLastName), nameof(VisitorPhone), nameof(VisitorEmail),
                     nameof(HostFirstName), nameof(HostLastName), nameof(HostPhone), nameof(HostEmail),
                     nameof(VisitDate), nameof(VisitPurpose)],
                    isDirty: () => VisitorFieldsDirty,
                    commitAsync: CommitVisitorAsync, validate: ValidateVisitor)
                .Track("the visit details", AutoSaveTrigger.Immediate,
                    [nameof(SelectedOrganization), nameof(SelectedStore), nameof(SelectedZone),
                     nameof(SelectedDevice), nameof(SelectedHost), nameof(VisitorPhotoBase64)],
                    isDirty: () => VisitDetailsDirty,
                    commitAsync: CommitVisitorAsync, validate: ValidateVisitor);
        }

        // Convenience views of the two other editable surfaces, resolved for saving.
        private string? PendingOrganizationId => SelectedOrganization?.Id ?? _existing?.OrganizationId;
        /// <summary>
        /// Company follows the selected organization's name and is not part of either dirty check,
        /// so editing the VisitorCompany text alone never causes a save.
        /// </summary>
        private string? PendingCompany => SelectedOrganization?.Name ?? _existing?.VisitorCompany;
        /// <summary>
        /// A null VisitorPhotoBase64 falls back to the record's photo, which is why RemovePhoto
        /// must also clear the record.
        /// </summary>
        private string? PendingPhoto => VisitorPhotoBase64 ?? _existing?.PhotoBase64;
        // Store/zone/device selections can lag a refetch while their pickers are
        // still being repopulated; saving from such an intermediate state must
        // not wipe the server's value. Until a slot is resolved, fall back to it.
        private string PendingStoreId => !_storeUnresolved ? (SelectedStore?.Id ?? "") : _existing?.StoreId ?? "";
        private string? PendingZoneId => !_zoneUnresolved ? SelectedZone?.Id : _existing?.ZoneId;
        private string? PendingDeviceId => !_deviceUnresolved ? SelectedDevice?.Id : _existing?.DeviceId;

        /// <summary>
        /// Reads the fields exactly as the dirty checks and ApplyEdits do. A snapshot taken right
        /// after a commit therefore compares equal to what is on screen.
        /// </summary>
        private VisitorSnapshot CurrentSnapshot() => new(
            VisitorFirstName, VisitorLastName, VisitorPhone, VisitorEmail,
            HostFirstName, HostLastName, HostPhone, HostEmail,
            VisitDate, VisitPurpose,
            PendingOrganizationId, PendingCompany, PendingStoreId, PendingZoneId, PendingDeviceId,
            PendingPhoto);

        /// <summary>
        /// Null and empty count as equal, and the comparison is ordinal. A value the server sends
        /// as null and the screen shows as "" is not dirty, but a case change such as "ann" to
        /// "Ann" is.
        /// </summary>
        private static bool Same(string? a, string? b) =>
            string.Equals(a ?? "", b ?? "", StringComparison.Ordinal);

        /// <summary>
        /// Text surface: false when there is no baseline. Company is not compared here.
        /// </summary>
        private bool VisitorFieldsDirty => _committed is { } c
            && (!Same(VisitorFirstName, c.FirstName)
                || !Same(VisitorLastName, c.LastName)
                || !Same(VisitorPhone, c.Phone)
                || !Same(VisitorEmail, c.Email)
                || !Same(HostFirstName, c.HostFirstName)
                || !Same(HostLastName, c.HostLastName)
                || !Same(HostPhone, c.HostPhone)
                || !Same(HostEmail, c.HostEmail)
                || !Same(VisitDate, c.VisitDate)
                || !Same(VisitPurpose, c.Purpose));

        /// <summary>
        /// Picker and photo surface, compared through the Pending properties so unresolved slots
        /// match the record's ids. SelectedHost is a trigger but is not compared; picking a host
        /// rewrites the host text fields through OnSelectedHostChanged, and VisitorFieldsDirty sees
        /// those.
        /// </summary>
        private bool VisitDetailsDirty => _committed is { } c
            && (!Same(PendingOrganizationId, c.OrganizationId)
                || !Same(PendingStoreId, c.StoreId)
                || !Same(PendingZoneId, c.ZoneId)
                || !Same(PendingDeviceId, c.DeviceId)
                || !Same(PendingPhoto, c.Photo));

        /// <summary>
        /// Returns the first failing message or null, checked in the order names, date, purpose.
        /// With the names and the date all blank, only the name message shows. Autosave and
        /// CreateVisitorAsync share it, and phone, email, host and store are not required.
        /// </summary>
        private string? ValidateVisitor() {
            if (string.IsNullOrWhiteSpace(VisitorFirstName) || string.IsNullOrWhiteSpace(VisitorLastName))
                return "Visitor first and last name are required.";
            if (string.IsNullOrWhiteSpace(VisitDate))
                return "Visit date is required.";
            if (string.IsNullOrWhiteSpace(VisitPurpose))
                return "Purpose is required.";
            return null;
        }

        private async Task CommitVisitorAsync() {
            // A new visitor has no id; only CreateVisitorAsync saves it.
            if (_existing?.Id is null or "") return;
            // Skips the request when nothing differs from the baseline, for example when a
            // debounce fires after a letter was typed and then deleted.
            if (!VisitorFieldsDirty && !VisitDetailsDirty) return;

            // The snapshot is taken before the await and later becomes the baseline. Edits made
            // while the request is in flight still differ from it and stay dirty.
            var snapshot = CurrentSnapshot();
            // The record is changed before the request. If UpdateVisitorAsync throws, _existing
            // already holds the new values but _committed keeps the old ones, so the fields remain
            // dirty.
            ApplyEdits(in snapshot);
            await ApiService.Instance.UpdateVisitorAsync(_existing.Id, _existing);
            _committed = snapshot;
        }

        /// <summary>
        /// Copies every snapshot field onto the record, nulls included, so a cleared photo is sent
        /// as null rather than keeping the old one. ZoneName is not updated here, only ZoneId.
        /// </summary>
        private void ApplyEdits(in VisitorSnapshot s) {
            if (_existing is null) return;
            _existing.VisitorFirstName = s.FirstName;
            _existing.VisitorLastName = s.LastName;
            _existing.VisitorPhone = s.Phone;
            _existing.VisitorUpn = s.Email;
            _existing.VisitorCompany = s.Company;
            _existing.PhotoBase64 = s.Photo;
            _existing.HostFirstName = s.HostFirstName;
            _existing.HostLastName = s.HostLastName;
            _existing.HostPhone = s.HostPhone;
            _existing.HostUpn = s.HostEmail;
            _existing.OrganizationId = s.OrganizationId;
            _existing.StoreId = s.StoreId;
            _existing.ZoneId = s.ZoneId;
            _existing.DeviceId = s.DeviceId;
            _existing.VisitDate = s.VisitDate;
            _existing.Purpose = s.Purpose;
        }

        /// <summary>
        /// Editing constructor. The route key includes the id, so each visitor has its own route.
        /// The title trims the joined names and falls back when both are blank: first "Ann" with a
        /// null last name gives "Ann ", which trims to "Ann".
        /// </summary>
        public VisitorDetailViewModel(VisitorProfile visitor) {
            _existing = visitor;
            _isCreating = false;
            AutoSave = new AutoSaveCoordinator(this, "Visitors");
            TrackAutoSaveSurfaces();
            var title = (visitor.VisitorFirstName + " " + visitor.VisitorLastName).Trim();
            Route = new RouteInfo($"visitorDetail:{visitor.Id}", "personManager", PageType.EntityDetail, HeaderMode.InApp, title.Length > 0 ? title : "Visitor Details");
        }

        /// <summary>
        /// Creation constructor. No surfaces are tracked and no baseline is ever taken, so nothing
        /// autosaves; the visitor is sent only by CreateVisitorAsync.
        /// </summary>
        public VisitorDetailViewModel() {
            _existing = null;
            _isCreating = true;
            AutoSave = new AutoSaveCoordinator(this, "Visitors");
            Route = new RouteInfo("visitorDetail:new", "personManager", PageType.EntityDetail, HeaderMode.InApp, "New Visitor");
        }

        /// <summary>
        /// Loads the lookup lists in the order organizations, stores, devices, users, then
        /// refreshes and shows the record. A device failure is reported without stopping the load.
        /// Any other failure goes to the catch, which still shows the record as it was opened. The
        /// finally block takes the baseline and starts autosave for an existing record.
        /// </summary>
        public async Task LoadAsync() {
            // Population writes fields; the baseline is taken once it completes,
            // and no autosave may fire from confirmation of remote state.
            using var populating = AutoSave.Suspend();
            // Must be set before any picker is assigned below, so the change hooks stay inert
            // during population.
            _isInitializing = true;
            IsLoading = true;
            ErrorMessage = null;
            try {
                var orgs = await ApiService.Instance.GetOrganizationsAsync();
                Organizations.Clear();
                foreach (var o in orgs.OrderBy(x => x.Name)) Organizations.Add(o);

                var stores = await ApiService.Instance.GetStoresAsync();
                Stores.Clear();
                foreach (var s in stores.OrderBy(x => x.Name)) Stores.Add(s);

                // Devices have their own catch, so a failure leaves that picker empty and the load
                // continues. A later error message replaces this one.
                try {
                    var devices = await ApiService.Instance.GetDevicesAsync();
                    _allDevices.Clear();
                    _allDevices.AddRange(devices);
                } catch (Exception deviceEx) {
                    _allDevices.Clear();
                    ErrorMessage = "Terminals could not be loaded: " + deviceEx.Message;
                }

                var users = await UserProfileHelper.GetUserProfilesWithSelfAsync(includeInactive: false);
                OrgUsers.Clear();
                foreach (var u in users) OrgUsers.Add(u);

                if (_existing != null) {
                    // Refetch authoritative record and patch in place so any in-app
                    // edits are reflected in the view immediately.
                    if (!string.IsNullOrWhiteSpace(_existing.Id)) {
                        // Fetches the whole visitor list and finds the record by id, ignoring
                        // case. With no match, the record as opened is kept unchanged.
                        var all = await ApiService.Instance.GetVisitorsAsync();
                        var fresh = all.FirstOrDefault(v => string.Equals(v.Id, _existing.Id, StringComparison.OrdinalIgnoreCase));
                        if (fresh != null) {
                            // Each field takes the server value unless it is null, so a null from
                            // the server never erases a local value, while an empty string does
                            // replace it. DeviceId, CheckInCode and Documents are not copied in
                            // this merge.
                            _existing.VisitorFirstName = fresh.VisitorFirstName ?? _existing.VisitorFirstName;
                            _existing.VisitorLastName = fresh.VisitorLastName ?? _existing.VisitorLastName;
                            _existing.VisitorPhone = fresh.VisitorPhone ?? _existing.VisitorPhone;
                            _existing.VisitorUpn = fresh.VisitorUpn ?? _existing.VisitorUpn;
                            _existing.VisitorCompany = fresh.VisitorCompany ?? _existing.VisitorCompany;
                            _existing.HostFirstName = fresh.HostFirstName ?? _existing.HostFirstName;
                            _existing.HostLastName = fresh.HostLastName ?? _existing.HostLastName;
                            _existing.HostPhone = fresh.HostPhone ?? _existing.HostPhone;
                            _existing.HostUpn = fresh.HostUpn ?? _existing.HostUpn;
                            // An empty date is the server's "never set" value; keep
                            // the record we were opened with rather than clobbering it.
                            _existing.VisitDate = string.IsNullOrWhiteSpace(fresh.VisitDate) ? _existing.VisitDate : fresh.VisitDate;
                            _existing.Purpose = fresh.Purpose ?? _existing.Purpose;
                            _existing.StoreId = fresh.StoreId ?? _existing.StoreId;
                            _existing.ZoneId = fresh.ZoneId ?? _existing.ZoneId;
                            _existing.ZoneName = fresh.ZoneName ?? _existing.ZoneName;
                            _existing.OrganizationId = fresh.OrganizationId ?? _existing.OrganizationId;
                            _existing.PhotoBase64 = fresh.PhotoBase64 ?? _existing.PhotoBase64;
                            _existing.Status = fresh.Status ?? _existing.Status;
                            _existing.Events = fresh.Events ?? _existing.Events;
                        }
                    }

                    // Fields are written first and pickers resolved after, because
                    // ResolvePickersAsync reads the record's ids, not the fields.
                    PopulateFromExisting();
                    await ResolvePickersAsync();
                } else {
                    // A new visitor defaults to today's date, formatted with the invariant culture
                    // so the string does not depend on the device's locale.
                    VisitDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                }

            } catch (Exception ex) {
                // Even after a failure partway through, the record as opened is shown and its
                // pickers are matched against whichever lists did load.
                if (_existing != null) {
                    PopulateFromExisting();
                    await ResolvePickersAsync();
                }
                ErrorMessage = "Failed to load: " + ex.Message;
            }
            finally {
                // Cleared before the baseline is taken, so later picker changes run the hooks
                // normally.
                _isInitializing = false;
                IsLoading = false;

                // Baseline = exactly what is on screen.
                if (_existing != null) {
                    // The baseline is taken even after a load error. Autosave then starts from
                    // what is actually visible and does not treat partly filled fields as edits.
                    _committed = CurrentSnapshot();
                    AutoSave.Start();
                }
            }
        }

        /// <summary>
        /// Copies the record into the bound properties and turns null text into "", so the
        /// comparisons and validation see consistent strings. Events and Documents are rebuilt from
        /// the record on each call. Pickers are left to ResolvePickersAsync.
        /// </summary>
        private void PopulateFromExisting() {
            if (_existing == null) return;
            VisitorFirstName = _existing.VisitorFirstName ?? "";
            VisitorLastName = _existing.VisitorLastName ?? "";
            VisitorPhone = _existing.VisitorPhone ?? "";
            VisitorEmail = _existing.VisitorUpn ?? "";
            VisitorCompany = _existing.VisitorCompany ?? "";
            VisitorPhotoBase64 = _existing.PhotoBase64;
            HasVisitorPhoto = _existing.HasPhoto;

            HostFirstName = _existing.HostFirstName ?? "";
            HostLastName = _existing.HostLastName ?? "";
            HostPhone = _existing.HostPhone ?? "";
            HostEmail = _existing.HostUpn ?? "";

            VisitDate = _existing.VisitDate;
            VisitPurpose = _existing.Purpose;
            VisitorCode = _existing.CheckInCode;

            Events.Clear();
            if (_existing.Events is { Count: > 0 })
                foreach (var evt in _existing.Events)
                    Events.Add(evt);

            Documents.Clear();
            if (_existing.Documents is { Count: > 0 })
                foreach (var document in _existing.Documents)
                    Documents.Add(document);
        }

        /// <summary>
        /// Matches the record's ids to the loaded lists in dependency order: organization, store,
        /// that store's zones, zone, then devices filtered by store and zone, device, and finally
        /// host by email ignoring case. An unresolved flag is set only when the record holds an id
        /// the list lacks; an empty id counts as resolved with no selection.
        /// </summary>
        private async Task ResolvePickersAsync() {
            if (_existing == null) return;

            SelectedOrganization = string.IsNullOrWhiteSpace(_existing.OrganizationId)
                ? null
                : Organizations.FirstOrDefault(o => o.Id == _existing.OrganizationId);

            // Uses ordinal equality on the ids. This runs only under _isInitializing, so setting
            // the store does not start the zone reload in OnSelectedStoreChanged, which is why
            // zones are loaded explicitly below.
            SelectedStore = Stores.FirstOrDefault(s => s.Id == _existing.StoreId);
            _storeUnresolved = SelectedStore == null && !string.IsNullOrWhiteSpace(_existing.StoreId);

            if (!string.IsNullOrWhiteSpace(_existing.StoreId)) {
                await LoadZonesAsync(_existing.StoreId);
            }

            // Falls back to a name match ignoring case when the id does not match, for example no
            // zone with the record's ZoneId but ZoneName "lobby" matching "Lobby". A zone matched
            // by name puts its own id into the baseline and into any later save.
            SelectedZone = Zones.FirstOrDefault(z => z.Id == _existing.ZoneId)
                ?? Zones.FirstOrDefault(z =>
                   string.Equals(z.Name, _existing.ZoneName, StringComparison.OrdinalIgnoreCase));
            _zoneUnresolved = SelectedZone == null && !string.IsNullOrWhiteSpace(_existing.ZoneId);

            // SelectedDevice is still unset on the first load, so FilterDevices leaves it alone
            // and the device lookup below picks it.
            FilterDevices();
            SelectedDevice = Devices.FirstOrDefault(d => d.Id == _existing.DeviceId);
            _deviceUnresolved = SelectedDevice == null && !string.IsNullOrWhiteSpace(_existing.DeviceId);

            // An empty HostUpn that matches no user leaves the host picker null, and the host text
            // fields keep the record's values.
            SelectedHost = OrgUsers.FirstOrDefault(u =>
                string.Equals(u.Email, _existing.HostUpn, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Re-applies only the names and the photo from the record. The current values are captured
        /// first, so the baseline moves only for fields that this refresh actually changed.
        /// </summary>
        async Task IRefreshable.RefreshAsync() {
            // Re-apply the record's values; fields edited since the last
            // commit stay pending in the baseline.
            var firstName = VisitorFirstName;
            var lastName = VisitorLastName;
            var photo = PendingPhoto;

            using (AutoSave.Suspend()) {
                if (_existing != null) {
                    VisitorFirstName = _existing.VisitorFirstName ?? VisitorFirstName;
                    VisitorLastName = _existing.VisitorLastName ?? VisitorLastName;
                    VisitorPhotoBase64 = _existing.PhotoBase64 ?? VisitorPhotoBase64;
                    HasVisitorPhoto = _existing.HasPhoto;
                }
            }

            // With no unsaved edits, the whole screen becomes the baseline. Otherwise a field
            // whose value this refresh changed takes the new value as its baseline, and a field
            // the refresh left as it was keeps its old baseline, so an edit there stays dirty.
            if (_committed is { } committed) {
                if (!AutoSave.HasUnsavedEdits) {
                    _committed = CurrentSnapshot();
                } else {
                    _committed = committed with {
                        FirstName = Same(VisitorFirstName, firstName) ? committed.FirstName : VisitorFirstName,
                        LastName = Same(VisitorLastName, lastName) ? committed.LastName : VisitorLastName,
                        Photo = Same(PendingPhoto, photo) ? committed.Photo : PendingPhoto,
                    };
                }
            }

            // These properties are computed from the record and have no backing fields, so their
            // change notices must be raised by hand after the record may have changed.
            OnPropertyChanged(nameof(DisplayStatus));
            OnPropertyChanged(nameof(IsCheckedIn));
            OnPropertyChanged(nameof(IsCheckedOut));
            OnPropertyChanged(nameof(IsPreRegistered));
            OnPropertyChanged(nameof(CanCheckIn));
            OnPropertyChanged(nameof(CanCheckOut));
            OnPropertyChanged(nameof(PhotoBase64));
            OnPropertyChanged(nameof(HasPhoto));
            await Task.CompletedTask;
        }

        /// <summary>
        /// Uses the camera when supported, otherwise the desktop file picker. The image is
        /// compressed before encoding, and setting VisitorPhotoBase64 triggers the immediate
        /// visit-details save for an existing record. When either source yields null, the current
        /// photo stays.
        /// </summary>
        [RelayCommand]
        private async Task CapturePhotoAsync() {
            ErrorMessage = null;
            IsCapturing = true;
            try {
                if (IsCameraSupported) {
                    _capturedPhotoBytes = await DeviceServiceLocator.Camera.CapturePhotoAsync();
                } else {
                    _capturedPhotoBytes = await PickPhotoFromFileAsync();
                }
                // A return inside the try still runs the finally block, so IsCapturing is reset.
                if (_capturedPhotoBytes == null) return;

                _capturedPhotoBytes = ImageHelper.CompressForStorage(_capturedPhotoBytes);
                VisitorPhotoBase64 = Convert.ToBase64String(_capturedPhotoBytes);
                HasVisitorPhoto = true;
                // PhotoBase64 and HasPhoto are computed, so their notices are raised here.
                OnPropertyChanged(nameof(PhotoBase64));
                OnPropertyChanged(nameof(HasPhoto));
            } catch (Exception ex) {
                ErrorMessage = "Photo error: " + ex.Message;
            } finally {
                IsCapturing = false;
            }
        }

        /// <summary>
        /// Works only under a classic desktop lifetime that has a main window; anywhere else it
        /// returns null, just as a cancelled dialog does. It allows one file filtered to png, jpg,
        /// jpeg and webp patterns, and reads that file fully into memory.
        /// </summary>
        private static async Task<byte[]?> PickPhotoFromFileAsync() {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            var mainWindow = lifetime?.MainWindow;
            if (mainWindow == null) return null;

            var provider = mainWindow.StorageProvider;

            var files = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select visitor photo",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Images")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" }
                    }
                }
            });
            if (files == null || files.Count == 0) return null;

            using var stream = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The record's photo is nulled along with the field, so PendingPhoto reads null.
        /// VisitDetailsDirty then sees it differ from a non-empty baseline photo, and the removal
        /// is saved like any other photo change.
        /// </summary>
        [RelayCommand]
        private void RemovePhoto() {
            // The record's photo is the fallback of PendingPhoto and HasPhoto, so it goes as well.
            if (_existing != null) _existing.PhotoBase64 = null;
            VisitorPhotoBase64 = null;
            HasVisitorPhoto = false;
            _capturedPhotoBytes = null;
            OnPropertyChanged(nameof(PhotoBase64));
            OnPropertyChanged(nameof(HasPhoto));
        }

        /// <summary>
        /// Captures with the ID-card overlay and first uses the image as the visitor photo. When
        /// text recognition is available, the lines are parsed, and non-blank names overwrite the
        /// name fields. When a document number, birth date and expiry are all present and NFC is
        /// supported, control passes to ReadNfcChipAsync, whose status message replaces the
        /// text-recognition one.
        /// </summary>
        [RelayCommand]
        private async Task ScanIdCardAsync() {
            ErrorMessage = null;
            ScanStatusText = null;

            IsCapturing = true;
            try {
                _capturedPhotoBytes = await DeviceServiceLocator.Camera.CapturePhotoAsync(showIdCardOverlay: true);
                if (_capturedPhotoBytes == null) { IsCapturing = false; return; }

                _capturedPhotoBytes = ImageHelper.CompressForStorage(_capturedPhotoBytes);
                VisitorPhotoBase64 = Convert.ToBase64String(_capturedPhotoBytes);
                HasVisitorPhoto = true;
                OnPropertyChanged(nameof(PhotoBase64));
                OnPropertyChanged(nameof(HasPhoto));

                if (IsOcrSupported) {
                    IsOcrProcessing = true;
                    ScanStatusText = "Detecting MRZ text...";

                    var lines = await DeviceServiceLocator.TextRecognition.RecognizeTextAsync(_capturedPhotoBytes);

                    // An empty recognition result skips parsing, and a null from Parse is reported
                    // as no MRZ found.
                    if (lines.Length > 0) {
                        var mrz = MrzParser.Parse(lines);

                        if (mrz != null) {
                            if (!string.IsNullOrWhiteSpace(mrz.FirstName))
                                VisitorFirstName = mrz.FirstName;
                            if (!string.IsNullOrWhiteSpace(mrz.LastName))
                                VisitorLastName = mrz.LastName;

                            // The names are kept even when the checksums fail; only the message
                            // changes, asking the user to check them.
                            ScanStatusText = mrz.ChecksumsValid
                                ? "MRZ detected — name extracted from ID card."
                                : "MRZ detected (checksums failed) — please verify name.";

                            // If we have NFC capability and MRZ keys, read the chip for identity verification
                            if (IsNfcIdCardSupported && !string.IsNullOrWhiteSpace(mrz.DocumentNumber)
                                && !string.IsNullOrWhiteSpace(mrz.DateOfBirth) && !string.IsNullOrWhiteSpace(mrz.ExpiryDate)) {
                                // The text-recognition indicator stops before the chip read, so
                                // only the NFC indicator shows. The return still runs the finally
                                // block.
                                IsOcrProcessing = false;
                                await ReadNfcChipAsync(mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate);
                                return;
                            }
                        } else {
                            ScanStatusText = "MRZ not detected — name not extracted. Try retaking the photo with the MRZ lines visible.";
                        }
                    } else {
                        ScanStatusText = "No text detected in photo.";
                    }
                } else {
                    ScanStatusText = "Text recognition not available on this device.";
                }
            } catch (Exception ex) {
                ErrorMessage = "Scan error: " + ex.Message;
            } finally {
                IsCapturing = false;
                IsOcrProcessing = false;
            }
        }

        /// <summary>
        /// The key values are trimmed before the MrzKeyInfo is built. On success, non-blank chip
        /// names and a chip photo replace what the text step set. On a failed outcome or any
        /// exception, the MRZ names stay and the status says so; exceptions stop here and never
        /// reach the caller's catch.
        /// </summary>
        private async Task ReadNfcChipAsync(string docNumber, string dob, string expiry) {
            IsNfcScanning = true;
            NfcStatusText = "Hold your phone against the ID card...";
            _nfcCts = new CancellationTokenSource();

            try {
                var keyInfo = new MrzKeyInfo(docNumber.Trim(), dob.Trim(), expiry.Trim());
                var outcome = await DeviceServiceLocator.NfcIdCard.ReadIdCardAsync(keyInfo, readPhoto: true, _nfcCts.Token);

                if (outcome.Success && outcome.Card != null) {
                    if (!string.IsNullOrWhiteSpace(outcome.Card.FirstName))
                        VisitorFirstName = outcome.Card.FirstName;
                    if (!string.IsNullOrWhiteSpace(outcome.Card.LastName))
                        VisitorLastName = outcome.Card.LastName;

                    // A chip photo replaces the camera photo as it is, without the compression the
                    // capture paths apply.
                    if (outcome.Card.PhotoBase64 != null) {
                        VisitorPhotoBase64 = outcome.Card.PhotoBase64;
                        HasVisitorPhoto = true;
                        OnPropertyChanged(nameof(PhotoBase64));
                        OnPropertyChanged(nameof(HasPhoto));
                    }

                    NfcStatusText = null;
                    ScanStatusText = "ID card chip read — name and photo verified.";
                } else {
                    NfcStatusText = null;
                    ScanStatusText = "NFC read failed — name extracted from MRZ only.";
                }
            } catch {
                NfcStatusText = null;
                ScanStatusText = "NFC read failed — name extracted from MRZ only.";
            } finally {
                IsNfcScanning = false;
            }
        }

        /// <summary>
        /// The create button's command. It validates first, then, when the inline organization form
        /// is open, creates that organization so its id and name go into the profile. Company comes
        /// from the selected organization, not the VisitorCompany text field. Store id defaults to
        /// "" and status starts as "pre_registered". Success navigates back; a failure keeps the
        /// form and shows the message.
        /// </summary>
        [RelayCommand]
        private async Task CreateVisitorAsync() {
            var validationError = ValidateVisitor();
            if (validationError != null) {
                ErrorMessage = validationError;
                return;
            }

            if (IsCreatingNewOrganization && string.IsNullOrWhiteSpace(NewOrgName)) {
                ErrorMessage = "Organization name is required.";
                return;
            }

            IsBusy = true;
            // Busy state is mirrored onto the header button once HeaderActions has built it.
            if (_createAction is not null)
                _createAction.IsBusy = true;
            ErrorMessage = null;

            try {
                // If creating the organization throws, the visitor is not created and the shared
                // catch shows the error.
                if (IsCreatingNewOrganization && !string.IsNullOrWhiteSpace(NewOrgName)) {
                    await CreateNewOrganizationAsync();
                }

                var profile = new VisitorProfile {
                    VisitorFirstName = VisitorFirstName,
                    VisitorLastName = VisitorLastName,
                    VisitorPhone = VisitorPhone,
                    VisitorUpn = VisitorEmail,
                    VisitorCompany = SelectedOrganization?.Name ?? "",
                    PhotoBase64 = VisitorPhotoBase64,
                    HostFirstName = HostFirstName,
                    HostLastName = HostLastName,
                    HostPhone = HostPhone,
                    HostUpn = HostEmail,
                    OrganizationId = SelectedOrganization?.Id,
                    StoreId = SelectedStore?.Id ?? "",
                    ZoneId = SelectedZone?.Id,
                    DeviceId = SelectedDevice?.Id,
                    VisitDate = VisitDate,
                    Purpose = VisitPurpose,
                    Status = "pre_registered"
                };

                await ApiService.Instance.CreateVisitorAsync(profile);
                StatusMessage = "Visitor created.";
                NavigationService.Instance.GoBack();
            } catch (Exception ex) {
                ErrorMessage = "Failed to save visitor: " + ex.Message;
            } finally {
                IsBusy = false;
                if (_createAction is not null)
                    _createAction.IsBusy = false;
            }
        }

        /// <summary>
        /// Creates only the organization from the inline form, with the same name check; no visitor
        /// is created.
        /// </summary>
        [RelayCommand]
        private async Task CreateCompanyAsync() {
            if (string.IsNullOrWhiteSpace(NewOrgName)) {
                ErrorMessage = "Organization name is required.";
                return;
            }

            IsBusy = true;
            ErrorMessage = null;

            try {
                await CreateNewOrganizationAsync();
            } catch (Exception ex) {
                ErrorMessage = "Failed to create company: " + ex.Message;
            } finally {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the organization with a client-generated GUID id and trimmed values, sending
        /// blank optional fields as null. The object the server returns is added and selected,
        /// which for an existing visitor changes PendingOrganizationId and triggers the immediate
        /// save. The form then closes and clears. On failure nothing is added and the form keeps
        /// its values.
        /// </summary>
        private async Task CreateNewOrganizationAsync() {
            var org = new Organization(
                Id: Guid.NewGuid().ToString(),
                Name: NewOrgName.Trim(),
                Address: string.IsNullOrWhiteSpace(NewOrgAddress) ? null : NewOrgAddress.Trim(),
                Contact: string.IsNullOrWhiteSpace(NewOrgContact) ? null : NewOrgContact.Trim(),
                LegalId: string.IsNullOrWhiteSpace(NewOrgLegalId) ? null : NewOrgLegalId.Trim()
            );
            var created = await ApiService.Instance.CreateOrganizationAsync(org);
            // Appended at the end, so the list is no longer fully sorted by name until the next
            // load.
            Organizations.Add(created);
            SelectedOrganization = created;
            IsCreatingNewOrganization = false;
            NewOrgName = "";
            NewOrgAddress = "";
            NewOrgContact = "";
            NewOrgLegalId = "";
        }

        /// <summary>
        /// Runs only for a record with an id. The header button mirrors busy state, and success
        /// navigates back.
        /// </summary>
        [RelayCommand]
        private async Task DeleteAsync() {
            if (_existing?.Id is null or "") return;
            IsBusy = true;
            if (_deleteAction is not null)
                _deleteAction.IsBusy = true;
            ErrorMessage = null;

            try {
                await ApiService.Instance.DeleteVisitorAsync(_existing.Id);
                StatusMessage = "Visitor deleted.";
                NavigationService.Instance.GoBack();
            } catch (Exception ex) {
                ErrorMessage = "Failed to delete: " + ex.Message;
            } finally {
                IsBusy = false;
                if (_deleteAction is not null)
                    _deleteAction.IsBusy = false;
            }
        }

        /// <summary>
        /// Passes the same record instance, not a copy, to the check-in page.
        /// </summary>
        [RelayCommand]
        private void CheckIn() {
            if (_existing == null) return;
            var checkInVm = new VisitorCheckInViewModel(_existing);
            NavigationService.Instance.NavigateTo(checkInVm);
        }

        /// <summary>
        /// Sends the record's check-in code. Only a non-null result updates Status and navigates
        /// back; a null result leaves the page as it is.
        /// </summary>
        [RelayCommand]
        private async Task CheckOutAsync() {
            if (_existing?.Id is null or "") return;
            IsBusy = true;
            ErrorMessage = null;

            try {
                var result = await ApiService.Instance.CheckOutVisitorAsync(_existing.Id, _existing.CheckInCode);
                if (result != null) {
                    _existing.Status = result.Status;
                    NavigationService.Instance.GoBack();
                }
            } catch (Exception ex) {
                ErrorMessage = "Check-out failed: " + ex.Message;
            } finally {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Clears the stores and zones with their selections before fetching the organization's
        /// stores, then fills them sorted by name. Outside loading, clearing SelectedStore also
        /// runs its hook, which refilters devices. A failure leaves the store list empty without a
        /// message.
        /// </summary>
        private async Task LoadStoresForOrgAsync(string orgId) {
            try {
                Stores.Clear();
                SelectedStore = null;
                Zones.Clear();
                SelectedZone = null;
                var stores = await ApiService.Instance.GetStoresForOrgAsync(orgId);
                foreach (var s in stores.OrderBy(x => x.Name)) Stores.Add(s);
            } catch {
                Stores.Clear();
            }
        }

        /// <summary>
        /// The zone list is cleared only after the reply arrives, so the previous store's zones
        /// stay visible during the fetch. During loading the store check is skipped, because the
        /// store may be unresolved. A failure clears the zones and overwrites ErrorMessage.
        /// </summary>
        private async Task LoadZonesAsync(string storeId) {
            try {
                var zones = await ApiService.Instance.GetZonesAsync(storeId);
                // A reply for a store no longer picked is dropped; the newer pick's reload fills the list.
                if (!_isInitializing && SelectedStore?.Id != storeId) return;
                Zones.Clear();
                foreach (var z in zones.OrderBy(x => x.Name)) Zones.Add(z);
            } catch (Exception zoneEx) {
                Zones.Clear();
                ErrorMessage = "Zones could not be loaded: " + zoneEx.Message;
            }
        }

        /// <summary>
        /// Narrows by store and by zone only when each has an id; with neither, all devices show.
        /// Devices are ordered by name. A previous selection is picked again by id or cleared if it
        /// was filtered out: a device in zone Z1 becomes unselected once zone Z2 is picked.
        /// </summary>
        private void FilterDevices() {
            var storeId = SelectedStore?.Id;
            var zoneId = SelectedZone?.Id;

            IEnumerable<DeviceRecord> filtered = _allDevices;
            if (!string.IsNullOrWhiteSpace(storeId))
                filtered = filtered.Where(d => d.StoreId == storeId);
            if (!string.IsNullOrWhiteSpace(zoneId))
                filtered = filtered.Where(d => d.ZoneId == zoneId);

            var previousDevice = SelectedDevice;
            Devices.Clear();
            foreach (var d in filtered.OrderBy(d => d.DeviceName))
                Devices.Add(d);

            SelectedDevice = previousDevice != null
                ? Devices.FirstOrDefault(d => d.Id == previousDevice.Id)
                : SelectedDevice;
        }

        /// <summary>
        /// Outside loading, any store pick counts as resolving all three slots, because zone and
        /// device depend on the store. The zone is cleared, and the zone reload starts without
        /// being awaited. Devices are filtered at once by store only, since no zone is selected at
        /// that point.
        /// </summary>
        partial void OnSelectedStoreChanged(Store? value) {
            if (_isInitializing) return;
            _storeUnresolved = false;
            _zoneUnresolved = false;
            _deviceUnresolved = false;
            if (value == null) {
                Zones.Clear();
                SelectedZone = null;
                FilterDevices();
                return;
            }
            SelectedZone = null;
            _ = LoadZonesAsync(value.Id);
            FilterDevices();
        }

        /// <summary>
        /// A zone pick resolves zone and device and narrows the device list to that zone.
        /// </summary>
        partial void OnSelectedZoneChanged(ZoneInfo? value) {
            if (_isInitializing) return;
            _zoneUnresolved = false;
            _deviceUnresolved = false;
            FilterDevices();
        }

        /// <summary>
        /// A device pick, including clearing it, marks the device slot as resolved.
        /// </summary>
        partial void OnSelectedDeviceChanged(DeviceRecord? value) {
            if (_isInitializing) return;
            _deviceUnresolved = false;
        }

        /// <summary>
        /// Picking a host copies their names, email and personal phone into the host fields,
        /// overwriting typed values, and blank parts become "". Clearing the selection leaves the
        /// fields as they are. Unlike the other hooks, this one also runs during loading, when
        /// ResolvePickersAsync matches a host; that happens before the baseline is taken.
        /// </summary>
        partial void OnSelectedHostChanged(UserProfileShort? value) {
            if (value == null) return;
            HostFirstName = value.FirstName ?? "";
            HostLastName = value.LastName ?? "";
            HostEmail = value.Email ?? "";
            HostPhone = value.PersonalPhoneNumber ?? "";
        }

        /// <summary>
        /// Needs a saved visitor id. It tries the file picker first and falls back to the camera
        /// only when no file was chosen and a camera exists. The image is compressed and sent as
        /// base64 with scanning requested. A returned item goes into both the bound list and the
        /// record's list, creating that list if needed.
        /// </summary>
        [RelayCommand]
        private async Task AddDocumentAsync() {
            var visitorId = _existing?.Id;
            if (string.IsNullOrEmpty(visitorId)) {
                DocumentStatusText = "Create the visitor before attaching documents.";
                return;
            }

            ErrorMessage = null;
            DocumentStatusText = null;

            try {
                // Desktop attached cameras are common, but the normal path for a
                // visitor document is an existing/scanned file. If no file is
                // selected, keep the camera fallback for devices that need it.
                var documentBytes = await PickPhotoFromFileAsync()
                    ?? (IsCameraSupported ? await DeviceServiceLocator.Camera.CapturePhotoAsync() : null);

                if (documentBytes == null)
                    return;

                IsUploadingDocument = true;
                DocumentStatusText = "Scanning document with AI…";

                var dataUrl = Convert.ToBase64String(ImageHelper.CompressDocumentForStorage(documentBytes));
                var document = await ApiService.Instance.AddVisitorDocumentAsync(visitorId, dataUrl, "document.png", contentType: "image/png", scan: true);
                if (document != null) {
                    Documents.Add(document);
                    _existing!.Documents ??= new List<VisitorDocumentItem>();
                    _existing.Documents.Add(document);

                    // The status names the detected type only when the metadata carries one.
                    var type = document.Metadata?.DocumentType;
                    DocumentStatusText = !string.IsNullOrEmpty(type)
                        ? $"Added {document.DisplayType}."
                        : "Document added.";
                } else {
                    DocumentStatusText = "Document uploaded, but no metadata was extracted.";
                }
            } catch (Exception ex) {
                ErrorMessage = "Failed to add document: " + ex.Message;
            } finally {
                IsUploadingDocument = false;
            }
        }

        /// <summary>
        /// Navigation happens before the detail model's LoadAsync is awaited. A null document or an
        /// unsaved visitor does nothing.
        /// </summary>
        [RelayCommand]
        private async Task ViewDocumentAsync(VisitorDocumentItem? document) {
            if (document is null) return;
            var visitorId = _existing?.Id;
            if (string.IsNullOrEmpty(visitorId)) return;

            var vm = new VisitorDocumentDetailViewModel(visitorId, document);
            NavigationService.Instance.NavigateTo(vm);
            await vm.LoadAsync();
        }

        /// <summary>
        /// Deletes on the server first. Only after success are the bound list and the record's list
        /// updated, the latter matched by id.
        /// </summary>
        [RelayCommand]
        private async Task DeleteDocumentAsync(VisitorDocumentItem? document) {
            var documentId = document?.Id;
            if (string.IsNullOrEmpty(documentId)) return;

            var visitorId = _existing?.Id;
            if (string.IsNullOrEmpty(visitorId)) return;

            ErrorMessage = null;

            try {
                await ApiService.Instance.DeleteVisitorDocumentAsync(visitorId, documentId);
                Documents.Remove(document!);
                _existing!.Documents?.RemoveAll(d => d.Id == documentId);
                DocumentStatusText = "Document removed.";
            } catch (Exception ex) {
                ErrorMessage = "Failed to remove document: " + ex.Message;
            }
        }

        /// <summary>
        /// Closing the form clears its inputs; opening it leaves them as they are.
        /// </summary>
        [RelayCommand]
        private void ToggleNewOrganization() {
            IsCreatingNewOrganization = !IsCreatingNewOrganization;
            if (!IsCreatingNewOrganization) {
                NewOrgName = "";
                NewOrgAddress = "";
                NewOrgContact = "";
                NewOrgLegalId = "";
            }
        }

        /// <summary>
        /// Prefers the record's initials, otherwise the first character of the first name in upper
        /// case, or "?" when the name is empty; "ann" gives "A".
        /// </summary>
        public string? Initials => _existing?.Initials
            ?? (VisitorFirstName.Length > 0 ? VisitorFirstName[..1].ToUpper() : "?");
        /// <summary>
        /// A photo in the field takes precedence over the record's. HasPhoto does not read
        /// HasVisitorPhoto.
        /// </summary>
        public string? PhotoBase64 => VisitorPhotoBase64 ?? _existing?.PhotoBase64;
        public bool HasPhoto => VisitorPhotoBase64 != null
            ? true
            : _existing?.HasPhoto ?? false;

        public bool IsCreating => _isCreating;
        public bool HasExisting => !_isCreating;

        /// <summary>
        /// Capability flags read the device services on every access.
        /// </summary>
        public bool IsCameraSupported => DeviceServiceLocator.Camera.IsSupported;
        public bool IsNfcIdCardSupported => DeviceServiceLocator.NfcIdCard.IsSupported;
        public bool IsOcrSupported => DeviceServiceLocator.TextRecognition.IsSupported;
        public bool CanScanIdCard => IsCameraSupported || IsNfcIdCardSupported;

        /// <summary>
        /// Status properties read the record directly. In create mode they report pre-registered,
        /// and neither check-in nor check-out is offered.
        /// </summary>
        public string? DisplayStatus => _existing?.DisplayStatus ?? "pre-registered";
        public bool IsCheckedIn => _existing?.IsCheckedIn ?? false;
        public bool IsCheckedOut => _existing?.IsCheckedOut ?? false;
        public bool IsPreRegistered => _existing?.IsPreRegistered ?? true;

        public bool CanCheckIn => HasExisting && (_existing?.IsPreRegistered ?? false);
        public bool CanCheckOut => HasExisting && (_existing?.IsCheckedIn ?? false);

        /// <summary>
        /// Case-insensitive, camelCase options for reading a notification's response into a
        /// VisitorProfile.
        /// </summary>
        static readonly JsonSerializerOptions _patchJson = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>
        /// Returns false and changes nothing when there is no record, the entity id differs, the
        /// payload has no response, unsaved edits exist, or deserialization fails or yields null.
        /// Otherwise it overwrites the record, rewrites the fields inside a suspend scope,
        /// re-baselines and returns true.
        /// </summary>
        public bool ApplyNotification(NotificationPayload payload) {
            if (_existing is null) return false;
            if (payload.EntityId != _existing.Id) return false;
            if (payload.Response is not { ValueKind: not JsonValueKind.Undefined } responseEl) return false;
            // Fresh local edits win until they are saved.
            if (AutoSave.HasUnsavedEdits) return false;

            try {
                var fresh = JsonSerializer.Deserialize<VisitorProfile>(responseEl.GetRawText(), _patchJson);
                if (fresh is null) return false;

                // Unlike the merge in LoadAsync, nulls overwrite here. Store, zone, device,
                // organization and documents are not touched, so the pickers keep their
                // selections.
                _existing.VisitorFirstName = fresh.VisitorFirstName;
                _existing.VisitorLastName = fresh.VisitorLastName;
                _existing.VisitorPhone = fresh.VisitorPhone;
                _existing.VisitorUpn = fresh.VisitorUpn;
                _existing.VisitorCompany = fresh.VisitorCompany;
                _existing.HostFirstName = fresh.HostFirstName;
                _existing.HostLastName = fresh.HostLastName;
                _existing.HostPhone = fresh.HostPhone;
                _existing.HostUpn = fresh.HostUpn;
                _existing.VisitDate = fresh.VisitDate;
                _existing.Purpose = fresh.Purpose;
                _existing.Status = fresh.Status;
                _existing.CheckInCode = fresh.CheckInCode;
                _existing.PhotoBase64 = fresh.PhotoBase64;
                _existing.NdaAccepted = fresh.NdaAccepted;
                _existing.NdaAcceptedAt = fresh.NdaAcceptedAt;
                _existing.Events = fresh.Events;

                using (AutoSave.Suspend()) {
                    VisitorFirstName = _existing.VisitorFirstName ?? "";
                    VisitorLastName = _existing.VisitorLastName ?? "";
                    VisitorPhone = _existing.VisitorPhone ?? "";
                    VisitorEmail = _existing.VisitorUpn ?? "";
                    VisitorCompany = _existing.VisitorCompany ?? "";
                    HostFirstName = _existing.HostFirstName ?? "";
                    HostLastName = _existing.HostLastName ?? "";
                    HostPhone = _existing.HostPhone ?? "";
                    HostEmail = _existing.HostUpn ?? "";
                    VisitDate = _existing.VisitDate;
                    VisitPurpose = _existing.Purpose;
                    VisitorCode = _existing.CheckInCode;
                    VisitorPhotoBase64 = _existing.PhotoBase64;
                    HasVisitorPhoto = _existing.HasPhoto;
                }
                // No field (dirty) is being edited here — adopt the data patch
                // into the committed baseline so it does not read as a save.
                if (_committed is not null) _committed = CurrentSnapshot();

                // All computed properties tied to the record or the photo are raised, since the
                // record itself changed.
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(PhotoBase64));
                OnPropertyChanged(nameof(HasPhoto));
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(IsCheckedIn));
                OnPropertyChanged(nameof(IsCheckedOut));
                OnPropertyChanged(nameof(IsPreRegistered));
                OnPropertyChanged(nameof(CanCheckIn));
                OnPropertyChanged(nameof(CanCheckOut));

                // Events are rebuilt from the payload, and a notice for the collection property
                // itself is raised as well.
                Events.Clear();
                if (fresh.Events is { Count: > 0 }) {
                    foreach (var evt in fresh.Events)
                        Events.Add(evt);
                }
                OnPropertyChanged(nameof(Events));
                return true;
            } catch {
                return false;
            }
        }


        // ---- Header actions ---------------------------------------------

        private HeaderAction? _createAction;
        /// <summary>
        /// These button references are set by BuildHeaderActions so the create and delete commands
        /// can mirror IsBusy onto them; they stay null until HeaderActions is first read.
        /// </summary>
        private HeaderAction? _deleteAction;
        private IReadOnlyList<HeaderAction>? _headerActions;
        /// <summary>
        /// Built once on first read. The mode is fixed at construction, so the set of buttons never
        /// has to change.
        /// </summary>
        public IReadOnlyList<HeaderAction> HeaderActions => _headerActions ??= BuildHeaderActions();

        /// <summary>
        /// Create mode gets only the create button and edit mode only the destructive delete
        /// button, because IsCreating and HasExisting are opposites.
        /// </summary>
        private IReadOnlyList<HeaderAction> BuildHeaderActions()
        {
            var actions = new List<HeaderAction>();

            if (IsCreating)
            {
                _createAction = new HeaderAction(
                    MaterialIconKind.AccountPlus,
                    "Create visitor",
                    CreateVisitorCommand);
                actions.Add(_createAction);
            }

            if (HasExisting)
            {
                _deleteAction = new HeaderAction(
                    MaterialIconKind.TrashCanOutline,
                    "Delete visitor",
                    DeleteCommand)
                {
                    IsDestructive = true,
                };
                actions.Add(_deleteAction);
            }

            return actions;
        }
    }
}
