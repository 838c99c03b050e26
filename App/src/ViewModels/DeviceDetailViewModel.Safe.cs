using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Helpers;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.DeviceServices;
using App.Services.Floorplan;
using CControl = Avalonia.Controls.Control;

namespace App.ViewModels
{
public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable,
    ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Shows the catalogued 3D design of the device, or a message and a hint that say
    /// why there is none to show.
    /// </summary>
    private void ShowDesign3D(DeviceDesignMatch match, DeviceMeshGeometry geometry, string meshProblem)
    {
        var l = Localizer.Instance;
        switch (match.State)
        {
            case DeviceDesignState.Design:
                if (geometry is not null)
                {
                    Design3DGeometry = geometry;
                    Design3DSummary = ProductDesignDescription.Of(
                        match.Entry?.Floorplan, match.Entry?.DeviceType,
                        match.Entry?.Name, match.Entry?.Category).Summary;
                }
                else
                {
                    // The catalogue claims a design this device cannot honour.
                    // Do not fabricate a shape.
                    AppLog.Instance.Warn(Design3DLogTag,
                        $"The 3D model of {match.DeviceType} cannot be drawn: {meshProblem}");
                    Design3DMessage = l.Format("DeviceDetail_3D_ModelUnreadable",
                        match.Name, meshProblem);
                    Design3DHint = l["DeviceDetail_3D_FixHint"];
                }
                break;
            case DeviceDesignState.Refused:
                Design3DMessage = l.Format("DeviceDetail_3D_Refused", match.Name, match.Reason);
                Design3DHint = l["DeviceDetail_3D_FixHint"];
                break;
            case DeviceDesignState.NoDesign:
                Design3DMessage = l.Format("DeviceDetail_3D_NoDesign", match.Name);
                Design3DHint = l["DeviceDetail_3D_NoDesignHint"];
                break;
            case DeviceDesignState.NotInCatalog:
                Design3DMessage = l.Format("DeviceDetail_3D_NotInCatalog", match.DeviceType);
                Design3DHint = l["DeviceDetail_3D_NotInCatalogHint"];
                break;
            // Any other state shows only a message, and this branch sets no hint.
            default:
                Design3DMessage = l["DeviceDetail_3D_NoType"];
                break;
        }
    }

    // ---------------- DPP passport + NFC ----------------

    /// <summary>
    /// The Digital Product Passport URL rendered as a QR (scan with any phone camera) —
    /// or empty when the id is not a deeplinkable id. No QR is ever drawn for an id we
    /// could not put into <see cref="DppUrl"/>: that would point at a page that resolves
    /// nothing.
    /// </summary>
    public bool HasDppPassport => !string.IsNullOrEmpty(DppUrl);

    public bool IsNfcSupported => DeviceServiceLocator.Nfc.IsSupported;

    private void InitDpp()
    {
        // With no buildable URL, DppUrl stays empty. HasDppPassport is then false and both
        // passport commands return at their first line.
        if (!DppLink.TryBuildUrl(Device.Id, out var url)) return;

        DppUrl = url;
        // If the QR image fails, DppUrl is already set, so copying and writing to NFC still work
        // without the picture.
        try { DppQrCode = QrCodeHelper.Generate(url, 10); }
        catch (Exception ex) { AppLog.Instance.Error("DPP", "Passport QR generation failed", ex); }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CopyDppUrl()
    {
        if (string.IsNullOrEmpty(DppUrl)) return;
        var ok = await ClipboardShareHelper.CopyToClipboardAsync(DppUrl);
        NfcStatusMessage = ok ? "Passport URL copied to clipboard" : "Clipboard not available";
        _ = ClearNfcStatusAfterDelay();
    }

    /// <summary>
    /// Writes the passport URL onto an NFC tag placed on this device, so a phone tapping
    /// it opens the same page the QR beside it does. The tag is locked against overwrites
    /// afterwards.
    ///
    /// Toggle: while writing, pressing again cancels the session.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async System.Threading.Tasks.Task WriteDppToNfc()
    {
        if (string.IsNullOrEmpty(DppUrl)) return;

        // Pressing again during a session is the cancel path. Both the token and the scan are
        // stopped, because the write may be blocked inside the radio and not watching the token.
        if (IsWritingNfc)
        {
            _nfcWriteCts?.Cancel();
            DeviceServiceLocator.Nfc.StopScan();
            return;
        }

        var nfc = DeviceServiceLocator.Nfc;
        if (!nfc.IsSupported || !nfc.IsEnabled)
        {
            NfcStatusMessage = nfc.IsSupported
                ? "NFC is turned off — enable it in your device settings."
                : "NFC is not available on this device.";
            _ = ClearNfcStatusAfterDelay();
            return;
        }

        IsWritingNfc = true;
        NfcStatusMessage = "Hold the phone near an NFC tag to write the passport URL…";

        // A tag can sit unread for a while, but a forgotten button press should not hold
        // the radio open forever.
        _nfcWriteCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var organizationId = ApiService.Instance.GetOrganizationId();
            var ok = await nfc.WriteUriAsync(DppUrl, organizationId, _nfcWriteCts.Token);
            NfcStatusMessage = ok
                ? "Passport URL written — tag locked against overwrites."
                : "Write failed or timed out. Use an NTAG213/215/216 tag.";
        }
        catch (OperationCanceledException)
        {
            NfcStatusMessage = "NFC write cancelled.";
        }
        catch (Exception ex)
        {
            NfcStatusMessage = "NFC write failed: " + ex.Message;
        }
        finally
        {
            IsWritingNfc = false;
            _nfcWriteCts?.Dispose();
            _nfcWriteCts = null;
            _ = ClearNfcStatusAfterDelay();
        }
    }

    private async System.Threading.Tasks.Task ClearNfcStatusAfterDelay()
    {
        await System.Threading.Tasks.Task.Delay(4000);
        // A later write session may still be running when an earlier timer fires, so the status is
        // cleared only when idle. Without the check, a copy at 0 s followed by a write at 2 s
        // would lose the "Hold the phone near…" prompt at 4 s.
        if (!IsWritingNfc) NfcStatusMessage = null;
    }

    // ---------------- Service history ----------------

    /// <summary>The history is keyed by the device's Guid, so a device without one has no record to show.</summary>
    public bool SupportsHistory => Guid.TryParse(Device.Id, out _);

    /// <summary>True once a load has finished and there is nothing to show and no error to show instead.</summary>
    public bool HasNoHistory => !IsLoadingHistory && HistoryEntries.Count == 0 && HistoryError is null;

    private void InitHistory()
    {
        SelectedHistoryType = HistoryTypeOptions.FirstOrDefault();
        // Only Guid ids are loaded. The id check inside LoadHistoryAsync still guards the re-read
        // after a save.
        if (SupportsHistory) _ = LoadHistoryAsync();
    }

    private async System.Threading.Tasks.Task LoadHistoryAsync()
    {
        if (string.IsNullOrWhiteSpace(Device.Id))
        {
            HistoryError = "This device has no id, so its service record cannot be loaded.";
            AppLog.Instance.Error("Devices", "History load skipped: the device has no id.", null);
            return;
        }

        IsLoadingHistory = true;
        HistoryError = null;
        try
        {
            // Show the latest event first so the device's last service is what an
            // operator sees without scrolling.
            var records = await ApiService.Instance.GetDeviceHistoryAsync(Device.Id);
            HistoryEntries.Clear();
            // Entries without a date use DateTimeOffset.MinValue, so they sort to the bottom
            // instead of throwing.
            foreach (var entry in records.OrderByDescending(e => e.Date ?? DateTimeOffset.MinValue))
                HistoryEntries.Add(new DeviceHistoryItem(entry));
        }
        catch (Exception ex)
        {
            HistoryError = "Couldn't load the service record: " + ex.Message;
            AppLog.Instance.Error("Devices", "History load failed for device " + Device.Id, ex);
        }
        finally
        {
            IsLoadingHistory = false;
            // HasNoHistory reads three values, so it is raised here once all three have settled.
            OnPropertyChanged(nameof(HasNoHistory));
        }
    }

    [RelayCommand]
    private void StartLoggingService()
    {
        NewHistoryDescription = "";
        NewHistoryParts = "";
        NewHistoryDate = DateTimeOffset.Now;
        SelectedHistoryType = HistoryTypeOptions.FirstOrDefault();
        HistoryStatusMessage = null;
        IsLoggingService = true;
    }

    [RelayCommand]
    private void CancelLoggingService()
    {
        IsLoggingService = false;
        HistoryStatusMessage = null;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SaveServiceLogAsync()
    {
        // This guards against a second press while a save is in flight creating a duplicate
        // record.
        if (IsSavingHistory) return;

        if (SelectedHistoryType is null || string.IsNullOrWhiteSpace(NewHistoryDescription))
        {
            HistoryStatusMessage = "Choose what was done and describe it before saving.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Device.Id))
        {
            HistoryStatusMessage = "This device has no id, so the record cannot be saved against it.";
            return;
        }

        IsSavingHistory = true;
        HistoryStatusMessage = null;
        try
        {
            // For example, "filter, , belt " gives ["filter", "belt"]. An all-blank field gives an
            // empty list, and null is sent instead.
            var parts = NewHistoryParts
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            var saved = await ApiService.Instance.AppendDeviceHistoryAsync(
                Device.Id, SelectedHistoryType.Value, NewHistoryDescription.Trim(), NewHistoryDate,
                parts.Count > 0 ? parts : null);

            if (saved is null)
            {
                // The API accepted the record but returned nothing we could slot straight in — re-read it.
                await LoadHistoryAsync();
            }
            else
            {
                // Every event is its own row, so a new one goes on top rather than updating an old one.
                HistoryEntries.Insert(0, new DeviceHistoryItem(saved));
            }
            // Neither branch above raises HasNoHistory, so the first saved entry would otherwise
            // leave the empty-state text showing.
            OnPropertyChanged(nameof(HasNoHistory));

            // The form is closed only after a successful save. On failure it stays open with the
            // text intact.
            IsLoggingService = false;
            HistoryStatusMessage = "Service record saved.";
            _ = ClearHistoryStatusAfterDelay();
        }
        catch (Exception ex)
        {
            HistoryStatusMessage = "Couldn't save the record: " + ex.Message;
            AppLog.Instance.Error("Devices", "History append failed for device " + Device.Id, ex);
        }
        finally
        {
            IsSavingHistory = false;
        }
    }

    private async System.Threading.Tasks.Task ClearHistoryStatusAfterDelay()
    {
        await System.Threading.Tasks.Task.Delay(4000);
        // Same rule as the NFC status: a save started within the last 4 s keeps its message
        // instead of having it cleared by the earlier timer.
        if (!IsSavingHistory) HistoryStatusMessage = null;
    }

    public bool IsSafe { get; private set; }
    /// <summary>
    /// Two type names count as lockers, compared ignoring case.
    /// </summary>
    public bool IsLocker => string.Equals(DeviceType, "SafetyDepositLocker", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(DeviceType, "SafeStoreAutoBox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is false while an update runs, even when one is available.
    /// </summary>
    public bool FirmwareUpdateAvailable => (Firmware?.UpdateAvailable ?? false) && !IsUpdatingFirmware;
    public string FirmwareCurrentVersion => Firmware?.CurrentVersion ?? "—";
    public string FirmwareAvailableVersion => Firmware?.AvailableVersion ?? "—";

    // The id the API keys every safe record by: the device's own id.
    private string SafeId => Device.Id ?? "";

    public async System.Threading.Tasks.Task LoadSafeAsync()
    {
        // A null Device.Id arrives here as "" through SafeId. No request is made, and both notices
        // are set in a single assignment.
        if (string.IsNullOrEmpty(SafeId))
        {
            // No id, no record to read or write — the notices that cover the fields it owns.
            VibrationUnavailable = SafeSettingsUnavailable =
                "This device has no id, so its safe records can't be read or written.";
            return;
        }

        IsSafeLoading = true;

        // Each section of a safe's state comes from its own table. Failures are collected
        // rather than let escape and abandon the reads behind them — a persistent failure
        // in one query must not blank the others — and the footer names what could not be
        // shown.
        var failures = new List<string>();
        try
        {
            var api = ApiService.Instance;

            // The sections are awaited one after another, never concurrently, because each one
            // clears and refills a bound collection or sets bound properties.
            await LoadSafeSectionAsync("the user list", failures, async () =>
            {
                var users = await api.GetSafeUsersAsync(SafeId);
                SafeUsers.Clear();
                foreach (var u in users) SafeUsers.Add(u);
            });

            await LoadSafeSectionAsync("recent activity", failures, async () =>
            {
                var activity = await api.GetSafeActivityAsync(SafeId);
                SafeActivities.Clear();
                foreach (var a in activity) SafeActivities.Add(a);
            });

            await LoadSafeSectionAsync("fingerprints", failures, async () =>
            {
                var prints = await api.GetFingerprintsAsync(SafeId);
                Fingerprints.Clear();
                foreach (var p in prints) Fingerprints.Add(p);
            });

            // Auto-save must not treat what the server just sent back as local edits.
            await LoadSafeSectionAsync("firmware", failures, async () =>
            {
                var firmware = await api.GetFirmwareAsync(SafeId);
                // The assignment is suspended so the tracker does not see it. The derived bindings
                // are raised outside, because Firmware's own fields do not raise them.
                using (AutoSave.Suspend())
                    Firmware = firmware;
                RaiseFirmwareDerived();
            });

            // These are the page's pending-change baselines: without them a loaded form is
            // permanently "dirty" and a save would overwrite working settings with blanks.
            // Editable only once they are known — until then a write would overwrite the
            // real values with defaults.
            if (!await LoadSafeSectionAsync("the tamper sensor", failures, async () =>
            {
                var vibration = await api.GetVibrationAsync(SafeId);
                using (AutoSave.Suspend())
                {
                    VibrationEnabled = vibration.Enabled;
                    VibrationSensitivity = vibration.Sensitivity;
                    // The baselines are copied from the properties just set, inside the
                    // suspension. That way the dirty check starts false and the load itself is not
                    // saved back.
                    _baselineVibrationEnabled = VibrationEnabled;
                    _baselineVibrationSensitivity = VibrationSensitivity;
                    // This is set only on a successful read. A failed read leaves the control
                    // closed, with the notice below.
                    IsVibrationEditable = true;
                }
            }))
            {
                VibrationUnavailable =
                    "The tamper sensor's stored setting couldn't be read, so it can't be " +
                    "changed here — a change would have nowhere to go. " +
                    "Open this device again to retry.";
            }

            await LoadSafeSectionAsync("Wi-Fi", failures, async () =>
            {
                var wifi = await api.GetWifiAsync(SafeId);
                using (AutoSave.Suspend())
                {
                    ConnectedSsid = wifi.ConnectedSsid;
                    WifiSsid = wifi.ConnectedSsid;
                }
            });

            if (!await LoadSafeSectionAsync("the safe's settings", failures, async () =>
            {
                var settings = await api.GetSafeSettingsAsync(SafeId);
                using (AutoSave.Suspend())
                {
                    TwoFactorEnabled = settings.IsTwoFactorEnabled;
                    SafePin = settings.Pin;
                    _baselineTwoFactor = TwoFactorEnabled;
                    // Null is stored as "", matching the "?? \"\"" in SaveSafeSettingsAsync, so a
                    // safe with no PIN does not look changed.
                    _baselinePin = SafePin ?? "";
                    IsSafeSettingsEditable = true;
                }
            }))
            {
                SafeSettingsUnavailable =
                    "The safe's stored settings couldn't be read, so two-factor and the PIN " +
                    "can't be changed here — a change would have nowhere to go. " +
                    "Open this device again to retry.";
            }
        }
        finally
        {
            IsSafeLoading = false;
            // The failures are joined into one line, for example "Failed to load fingerprints
            // (timeout); Wi-Fi (not found)."
            if (failures.Count > 0)
                SafeStatusMessage = "Failed to load " + string.Join("; ", failures) + ".";
        }
    }

    /// <summary>Runs one section's load and reports a failure instead of propagating it, so one
    /// broken table can't abandon the reads behind it. Returns false when the section failed —
    /// which is what tells the caller to show its "couldn't be read" notice.</summary>
    private async System.Threading.Tasks.Task<bool> LoadSafeSectionAsync(
        string what, List<string> failures, Func<System.Threading.Tasks.Task> load)
    {
        try
        {
            await load();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Devices", $"Safe section '{what}' failed to load for {SafeId}", ex);
            // The section name goes into the footer, and the exception message is kept beside it.
            failures.Add(what + " (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>Firmware's fields are not raised by the generated setters, so every change
    /// of them must re-announce the bindings that read them.</summary>
    private void RaiseFirmwareDerived()
    {
        OnPropertyChanged(nameof(FirmwareUpdateAvailable));
        OnPropertyChanged(nameof(FirmwareCurrentVersion));
        OnPropertyChanged(nameof(FirmwareAvailableVersion));
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task AddSafeUserAsync()
    {
        if (string.IsNullOrWhiteSpace(NewUserName)) return;
        try
        {
            var user = new EverydaySafeUser { SafeId = SafeId, FullName = NewUserName.Trim(), Role = NewUserRole };
            var created = await ApiService.Instance.SaveSafeUserAsync(user);
            // The server's copy is added, not the local one, so the user's Id is known to
            // RemoveSafeUserAsync.
            SafeUsers.Add(created);
            await ApiService.Instance.LogSafeActivityAsync(SafeId, $"User \"{created.FullName}\" added");
            NewUserName = "";
            await RefreshActivityAsync();
        }
        catch (Exception ex) { SafeStatusMessage = "Add user failed: " + ex.Message; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveSafeUserAsync(EverydaySafeUser? user)
    {
        if (user is null) return;
        try
        {
            await ApiService.Instance.DeleteSafeUserAsync(user.Id);
            // The row is removed only after the server delete succeeds. On failure it stays
            // listed.
            SafeUsers.Remove(user);
        }
        catch (Exception ex) { SafeStatusMessage = "Remove user failed: " + ex.Message; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task EnrollFingerprintAsync()
    {
        if (string.IsNullOrWhiteSpace(NewFingerprintName) || IsEnrolling) return;
        IsEnrolling = true;
        EnrollProgress = 0;
        try
        {
            // This makes six steps of 250 ms, about 1.5 s, with progress running 1/6 … 1.0. The
            // enrolment request is made only afterwards, so a full bar does not mean the server
            // accepted it.
            for (int i = 0; i < 6; i++)
            {
                await System.Threading.Tasks.Task.Delay(250);
                EnrollProgress = (i + 1) / 6.0;
            }
            var print = await ApiService.Instance.EnrollFingerprintAsync(SafeId, NewFingerprintName.Trim());
            Fingerprints.Add(print);
            await ApiService.Instance.LogSafeActivityAsync(SafeId, $"Fingerprint \"{print.Name}\" enrolled");
            NewFingerprintName = "";
            await RefreshActivityAsync();
        }
        catch (Exception ex) { SafeStatusMessage = "Enrollment failed: " + ex.Message; }
        finally { IsEnrolling = false; EnrollProgress = 0; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveFingerprintAsync(SafeFingerprint? print)
    {
        if (print is null) return;
        try
        {
            await ApiService.Instance.DeleteFingerprintAsync(print.Id);
            Fingerprints.Remove(print);
        }
        catch (Exception ex) { SafeStatusMessage = "Remove fingerprint failed: " + ex.Message; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task UpdateFirmwareAsync()
    {
        if (Firmware is null || IsUpdatingFirmware || !Firmware.UpdateAvailable) return;
        IsUpdatingFirmware = true;
        FirmwareProgress = 0;
        // This is raised at once so FirmwareUpdateAvailable turns false and the update action
        // hides for the whole run.
        RaiseFirmwareDerived();
        try
        {
            // This makes ten steps of 300 ms, about 3 s, with progress running 0.1 … 1.0 before
            // the save.
            for (int i = 0; i < 10; i++)
            {
                await System.Threading.Tasks.Task.Delay(300);
                FirmwareProgress = (i + 1) / 10.0;
            }
            var previousVersion = Firmware.CurrentVersion;
            Firmware.CurrentVersion = Firmware.AvailableVersion;
            Firmware.UpdateAvailable = false;
            // Firmware is replaced by the server's returned record, and the finally block
            // re-announces the derived version fields.
            try { Firmware = await ApiService.Instance.SaveFirmwareAsync(Firmware); }
            catch { Firmware.CurrentVersion = previousVersion; Firmware.UpdateAvailable = true; throw; }
            await ApiService.Instance.LogSafeActivityAsync(SafeId, $"Firmware updated to {Firmware.CurrentVersion}");
            await RefreshActivityAsync();
        }
        catch (Exception ex) { SafeStatusMessage = "Firmware update failed: " + ex.Message; }
        finally { IsUpdatingFirmware = false; FirmwareProgress = 0; RaiseFirmwareDerived(); }
    }

    private async System.Threading.Tasks.Task SaveVibrationAsync()
    {
        // Captured before the await, so an edit made while the save is in flight stays
        // pending against the values that were actually saved.
        var enabled = VibrationEnabled;
        var sensitivity = VibrationSensitivity;
        await ApiService.Instance.SaveVibrationAsync(
            new SafeVibration { SafeId = SafeId, Enabled = enabled, Sensitivity = sensitivity });
        // The baselines move only after the save returns. If it throws, they keep the old values
        // and the section stays pending for the tracker to retry.
        _baselineVibrationEnabled = enabled;
        _baselineVibrationSensitivity = sensitivity;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ConnectWifiAsync()
    {
        if (string.IsNullOrWhiteSpace(WifiSsid)) return;
        try
        {
            var saved = await ApiService.Instance.SaveWifiAsync(SafeId, WifiSsid.Trim());
            // The label shows the SSID the server reports, not what was typed.
            ConnectedSsid = saved.ConnectedSsid;
            await ApiService.Instance.LogSafeActivityAsync(SafeId, $"Connected to Wi-Fi \"{saved.ConnectedSsid}\"");
            // The password is cleared only after a successful connect, so a failed attempt can be
            // retried without retyping it.
            WifiPassword = "";
            await RefreshActivityAsync();
        }
        catch (Exception ex) { SafeStatusMessage = "Wi-Fi connect failed: " + ex.Message; }
    }

    private async System.Threading.Tasks.Task SaveSafeSettingsAsync()
    {
        // Same capture-before-await rule as SaveVibrationAsync: an edit typed during the request
        // remains dirty against what was sent.
        var twoFactor = TwoFactorEnabled;
        var pin = SafePin ?? "";
        await ApiService.Instance.SaveSafeSettingsAsync(
            new SafeSettingsRecord { SafeId = SafeId, IsTwoFactorEnabled = twoFactor, Pin = pin });
        _baselineTwoFactor = twoFactor;
        _baselinePin = pin;
    }

    /// <summary>Swallows its own failures on purpose: the activity log is secondary
    /// to the action that triggered it, and that action has already reported.</summary>
    private async System.Threading.Tasks.Task RefreshActivityAsync()
    {
        try
        {
            var activity = await ApiService.Instance.GetSafeActivityAsync(SafeId);
            SafeActivities.Clear();
            foreach (var a in activity) SafeActivities.Add(a);
        }
        catch { }
    }

    // ---------------- Header actions: enter the kiosk + delete ----------------
    public IReadOnlyList<HeaderAction> HeaderActions => _headerActions ??= BuildHeaderActions();

    private IReadOnlyList<HeaderAction> BuildHeaderActions()
    {
        _enterKioskAction = new HeaderAction(MaterialIconKind.MonitorShare,
                                             KioskLaunchToolTip,
                                             EnterKioskCommand);
        SyncKioskHeaderAction();

        return new[]
        {
            _enterKioskAction,
            new HeaderAction(MaterialIconKind.DeleteForeverOutline, "Delete device",
                             ConfirmDeleteCommand) { IsDestructive = true },
        };
    }

    /// <summary>
    /// Mirrors the page's kiosk state into the header action the shell draws.
    /// Called whenever the page's mode can change.
    /// </summary>
    private void SyncKioskHeaderAction()
    {
        // Before HeaderActions has first been read there is nothing to update. The build step
        // calls this itself.
        if (_enterKioskAction is null) return;
        _enterKioskAction.IsVisible = ShowsKioskLaunch;
        _enterKioskAction.ToolTip = CanEnterKiosk ? KioskLaunchToolTip : KioskLaunchUnsettledToolTip;
    }

    /// <summary>The page's save-as-you-go tracking.</summary>
    public AutoSaveCoordinator AutoSave { get; }

    /// <summary>True while settings the page's controls show have not been saved yet.</summary>
    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

    // ---------------- Save-as-you-go ----------------

    /// <summary>
    /// Records the saved baselines of the device fields and registers every
    /// section with <see cref="AutoSave"/>.
    /// </summary>
    private void InitSaveTracking()
    {
        // Everything installed during init is the baseline, not an edit.
        using (AutoSave.Suspend())
        {
            _baselineName = Device.DeviceName ?? "";
            // The edit box starts at the baseline, so NameDirty is false until the user types.
            EditableDeviceName = _baselineName;
            _baselineStoreId = Device.StoreId;
            _baselineZoneId = Device.ZoneId;

            // Marks the store/zone picks below as initial values rather than user picks.
            _initializingStoreZone = true;
            foreach (var s in _allStores) StoreOptions.Add(s);
            SelectedStoreOption = _allStores.FirstOrDefault(s => s.Id == Device.StoreId);
            // For a store not yet cached, this starts a fetch and leaves ZoneOptions empty, so the
            // next line finds no zone. IsPickDirty keeps that empty pick from counting as an edit.
            RebuildZoneOptions();
            SelectedZoneOption = ZoneOptions.FirstOrDefault(z => z.Id == Device.ZoneId);
            _initializingStoreZone = false;

            ProductService.Load(Device);
            // The fingerprint is taken after Load, so a freshly opened card compares equal and is
            // not pending.
            _baselineProductService = ProductService.Fingerprint();
        }

        // Outside the suspension, so later edits on the card reach the tracker.
        ProductService.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ProductService));

        // Every section is registered before Start below. Each has its own dirty check and save,
        // so a failure in one leaves the others pending or saved independently.
        AutoSave

            // Name, store and zone settle together after the last edit.
            .Track("device details", AutoSaveTrigger.Debounced,
                   new[] { nameof(EditableDeviceName), nameof(SelectedStoreOption),
                           nameof(SelectedZoneOption) },
                () => NameDirty || StoreDirty || ZoneDirty,
                SaveDeviceFieldsAsync,
                () => string.IsNullOrWhiteSpace(EditableDeviceName)
                    ? "A device needs a name — the rest is held until you give it one."
                    : null)

            // Product & service: one debounced group for every field on the card,
            // saved as one record and compared by its fingerprint.
            .Track("product & service", AutoSaveTrigger.Debounced,
                   new[] { nameof(ProductService) },
                   () => !string.Equals(ProductService.Fingerprint(),
                                        _baselineProductService,
                                        StringComparison.Ordinal),
                   SaveProductServiceAsync,
                   null)

            // Immediate: picking a row is the whole answer, so there is nothing for
            // further keystrokes to refine.
            .Track("screen store/zone", AutoSaveTrigger.Immediate,
                   new[] { nameof(ScreensRowSyncPending) },
                   () => ScreensRowSyncDirty,
                   CommitScreensRowStoreZoneAsync,
                   null)

            // Every control the Settings panel and the playlist picker show, so an
            // edit is saved without opening anything.
            .Track("screen settings", AutoSaveTrigger.Debounced,
                   new[] { nameof(SignageScreenName), nameof(SignageScreenLocation),
                           nameof(SelectedSignageOrientation), nameof(SelectedSignageTransition),
                           nameof(SelectedSignageVideoProfile), nameof(SelectedSignagePlaylist),
                           nameof(SignagePlace), nameof(SignageLatitude), nameof(SignageLongitude) },
                () => SignageScreenDirty,
                SaveSignageScreenAsync,
                null)

            .Track("vibration", AutoSaveTrigger.Debounced,
                   new[] { nameof(VibrationEnabled), nameof(VibrationSensitivity) },
                () => SafeVibrationDirty,
                SaveVibrationAsync,
                null)

            .Track("safe settings", AutoSaveTrigger.Debounced,
                   new[] { nameof(TwoFactorEnabled), nameof(SafePin) },
                () => SafeSettingsDirty,
                SaveSafeSettingsAsync,
                null)

            // Immediate: a layout pick is a single choice, not something being typed.
            .Track("layout", AutoSaveTrigger.Immediate,
                   new[] { nameof(SelectedUiTemplate) },
                () => UiTemplateDirty,
                SaveUiTemplateAsync,
                null)

            .Track("design", AutoSaveTrigger.Debounced,
                   new[] { nameof(SelectedLogo), nameof(SeedColor) },
                () => DesignDirty,
                SaveDesignAsync,
                null);

        // Start comes after the suspension above has ended and after every Track call.
        AutoSave.Start();
    }

    private void RebuildZoneOptions()
    {
        ZoneOptions.Clear();
        var storeId = SelectedStoreOption?.Id;
        // No store selected means an empty zone list.
        if (string.IsNullOrEmpty(storeId)) return;

        if (_zonesByStore.TryGetValue(storeId, out var zones))
        {
            foreach (var z in zones) ZoneOptions.Add(z);
        }
        else
        {
            // Fetched once per store and cached.
            _ = LoadZonesForStoreAsync(storeId);
        }
    }

    private async System.Threading.Tasks.Task LoadZonesForStoreAsync(string storeId)
    {
        try
        {
            var zones = await ApiService.Instance.GetZonesAsync(storeId);
            // The cache is filled before the store check, so zones fetched for a store the user
            // has already left are still reused later.
            _zonesByStore[storeId] = zones;
            // The user may have switched store while this request was in flight. Only the store
            // still selected may replace the visible zones.
            if (!string.Equals(SelectedStoreOption?.Id, storeId, StringComparison.OrdinalIgnoreCase))
                return;

            // The loader refills the options and re-picks the saved zone once they arrive.
            var loader = new ZoneOptionsLoader { zones = zones, Owner = this };

            // ZoneOptions is a bound collection, and this continuation is not guaranteed to resume
            // on the UI thread.
            if (Dispatcher.UIThread.CheckAccess())
            {
                loader.RefreshZoneOptions();
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(loader.RefreshZoneOptions);
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Devices", "Zone load failed for store " + storeId, ex);
        }
    }

    // ---- Dirty checks ----

    private bool NameDirty => !string.IsNullOrWhiteSpace(EditableDeviceName)
                           && !string.Equals(EditableDeviceName.Trim(), _baselineName, StringComparison.Ordinal);

    /// <summary>
    /// A pick that changes the selection is a pending change; a pick back to
    /// the saved row is not.
    /// </summary>
    private bool StoreDirty
    {
        get
        {
            var stores = StoreOptions.Select(s => s.Id);
            return IsPickDirty(SelectedStoreOption?.Id, _baselineStoreId, stores);
        }
    }

    private bool ZoneDirty
    {
        get
        {
            // A store change carries the zone with it: any zone other than the saved one is pending.
            if (StoreDirty)
                return !string.Equals(SelectedZoneOption?.Id ?? "", _baselineZoneId ?? "",
                                      StringComparison.OrdinalIgnoreCase);
            // With the store unchanged, the general rule applies, so an empty pick made while
            // options are loading is not taken for a removal.
            return IsPickDirty(SelectedZoneOption?.Id, _baselineZoneId, ZoneOptions.Select(z => z.Id));
        }
    }

    /// <summary>
    /// One rule for both dropdowns: a pick is a pending change only when it
    /// names a *different* place. An empty selection counts only when an option
    /// matching the saved id exists — otherwise nothing could have been picked.
    /// </summary>
    private static bool IsPickDirty(string? selected, string? baseline, IEnumerable<string?> options)
    {
        // Worked example: the baseline zone is "z1" but its store's zones are still being fetched,
        // so ZoneOptions is empty and the pick is null. There is no "z1" option yet, so this
        // returns false. Once the options arrive and "z1" is still unpicked, it returns true.
        if (string.Equals(selected ?? "", baseline ?? "", StringComparison.OrdinalIgnoreCase))
            return false; // unpicked, or the saved row
        if (!string.IsNullOrEmpty(selected))
            return true;  // a real pick that differs from the saved row
        // An un-pick counts only once an option matching the baseline exists.
        return options.Any(id => string.Equals(id ?? "", baseline ?? "", StringComparison.OrdinalIgnoreCase));
    }

    // ---- Screens section dirty checks ----

    /// <summary>
    /// A playlist pick is pending when it differs from the playlist the
    /// registered screen already plays.
    /// </summary>
    private bool PlaylistDirty
        => SelectedSignagePlaylist is not null
        && !string.Equals(SelectedSignagePlaylist.Id ?? "", RegisteredScreen?.PlaylistId ?? "",
                          StringComparison.OrdinalIgnoreCase);

    /// <summary>Compared against the registered screen.</summary>
    private bool SignageNameDirty
        => !string.Equals((SignageScreenName ?? "").Trim(),
                          RegisteredScreen?.Name ?? "", StringComparison.Ordinal);

    private bool SignageLocationDirty
        => !string.Equals((SignageScreenLocation ?? "").Trim(),
                          RegisteredScreen?.Location ?? "", StringComparison.Ordinal);
}
}
