/*
 * Drives the signage, safe and visitor-terminal side of the device detail page. It loads playlists
 * and seeds the editable screen fields from `RegisteredScreen` without overwriting operator edits.
 * Per-field dirty flags decide which columns each PATCH carries. After a save, the sent values are
 * folded back into `RegisteredScreen`, so those fields read as clean again. Code-driven property
 * changes run inside `AutoSave.Suspend()` so they do not start another save. Derived read-only
 * properties (online state, last seen, capabilities, telemetry) are recomputed from
 * `RegisteredScreen` and announced together by `RefreshSignageScreenDerived`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Blank or whitespace text is valid and yields null, meaning no coordinate. Other text is
    /// trimmed and parsed with the invariant culture, then accepted only inside the inclusive
    /// min..max range. For example, " 12.5 " gives 12.5. "1,5" fails because the invariant culture
    /// uses '.' as the decimal separator and thousands separators are not allowed. "NaN" fails the
    /// range test because comparisons with NaN are false.
    /// </summary>
    private static bool TryParseSignageCoordinate(string? text, double min, double max, out double? value)
    {
        // Reset first so that every false return leaves the out value null.
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && parsed >= min && parsed <= max)
        {
            value = parsed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the invariant culture so the text round-trips through `TryParseSignageCoordinate`. For
    /// example, 51.5 becomes "51.5", and null becomes "".
    /// </summary>
    private static string FormatSignageCoordinate(double? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Both coordinates are checked independently and their messages joined with a space. The
    /// result is null when both pass, including when both are blank. The ranges actually enforced
    /// come from the min/max members, not from the message text.
    /// </summary>
    public string? SignageLocationError
    {
        get
        {
            var problems = new List<string>();
            if (!TryParseSignageCoordinate(SignageLatitude, SignageLatMin, SignageLatMax, out _))
            {
                problems.Add("Latitude must be a number between -90 and 90.");
            }
            if (!TryParseSignageCoordinate(SignageLongitude, SignageLonMin, SignageLonMax, out _))
            {
                problems.Add("Longitude must be a number between -180 and 180.");
            }
            return problems.Count == 0 ? null : string.Join(" ", problems);
        }
    }

    /// <summary>
    /// Has the operator picked a different playlist than the one last seeded
    /// from the server?
    /// </summary>
    private bool PlaylistPickIsPending =>
        SelectedSignagePlaylist is { } picked &&
        !string.Equals(picked.Id ?? "", _seededPlaylistId ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Load the playlist list (on page open + after a create).</summary>
    public async Task LoadSignageAsync()
    {
        // Set before the await and cleared in `finally`, so the busy state ends on both success
        // and failure.
        IsSignageLoading = true;
        SignageErrorMessage = null;
        try
        {
            // The fetch result is applied through the UI dispatcher because `SignagePlaylists` and
            // the selection are bound to the view.
            var playlists = await ApiService.Instance.GetSignagePlaylistsAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Preserve an unsaved pick across the refresh.
                string? pendingPickId;
                // Suspended so that clearing, refilling and reselecting do not register as an
                // operator playlist change. The pending pick is read before `Clear`, while the old
                // selection is still in place.
                using (AutoSave.Suspend())
                {
                    pendingPickId = PlaylistPickIsPending ? SelectedSignagePlaylist?.Id : null;
                    SignagePlaylists.Clear();
                    foreach (var playlist in playlists)
                    {
                        SignagePlaylists.Add(playlist);
                    }
                    // `HasSignagePlaylists` is computed from `Count`, so it needs an explicit
                    // notification after the refill.
                    OnPropertyChanged(nameof(HasSignagePlaylists));
                    // With no pending pick, the selection is re-seeded from the server's playlist
                    // id. Otherwise the pick is restored by id in the new list. If that playlist
                    // is gone, `FirstOrDefault` returns null and the selection clears.
                    if (pendingPickId is null)
                    {
                        SyncSelectedSignagePlaylist();
                    }
                    else
                    {
                        SelectedSignagePlaylist = SignagePlaylists.FirstOrDefault(
                            p => string.Equals(p.Id, pendingPickId, StringComparison.OrdinalIgnoreCase));
                    }
                }
            });
        }
        catch (Exception exception)
        {
            // If the fetch throws, the dispatcher block never runs, so the existing list and
            // selection stay as they were.
            SignageErrorMessage = "Failed to load playlists: " + exception.Message;
            AppLog.Instance.Error("Signage", "Playlist load failed for device " + Device.Id, exception);
        }
        finally
        {
            IsSignageLoading = false;
        }
    }

    public bool IsSignageRegistered => RegisteredScreen is not null;

    /// <summary>
    /// Shows the config version with a "v" prefix, or an em dash when no screen is registered.
    /// </summary>
    public string SignageConfigVersionText =>
        RegisteredScreen is not null ? $"v{RegisteredScreen.ConfigVersion}" : "—";

    /// <summary>True when the screen was last seen within the past two minutes.</summary>
    public bool IsSignageOnline
    {
        get
        {
            // A missing or unparseable timestamp counts as offline. A timestamp in the future
            // gives a negative age, which is within 120 s and so counts as online.
            var lastSeen = ParseSignageTimestamp(RegisteredScreen?.LastSeenAt);
            return lastSeen.HasValue && DateTimeOffset.UtcNow - lastSeen.Value <= TimeSpan.FromSeconds(120);
        }
    }

    public string SignageLastSeenText
    {
        get
        {
            // A timestamp that is present but unparseable is shown as the raw string.
            var raw = RegisteredScreen?.LastSeenAt;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "never (not polled yet)";
            }
            var lastSeen = ParseSignageTimestamp(raw);
            if (!lastSeen.HasValue)
            {
                return raw;
            }
            var age = DateTimeOffset.UtcNow - lastSeen.Value;
            // Clamping means a clock-skewed future timestamp reads "0 s ago" rather than a
            // negative age.
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }
            // Under 90 s the age is shown in seconds, under 90 min in minutes.
            if (age.TotalSeconds < 90)
            {
                return $"{(int)age.TotalSeconds} s ago";
            }
            if (age.TotalMinutes < 90)
            {
                return $"{(int)age.TotalMinutes} min ago";
            }
            // The thresholds sit above each unit's natural boundary. For example, 89 min shows "89
            // min ago", 2 h (120 min) shows "2 h ago", and 36 h shows "1 d ago" because 1.5 days
            // is truncated by the int cast.
            if (age.TotalHours < 36)
            {
                return $"{(int)age.TotalHours} h ago";
            }
            return $"{(int)age.TotalDays} d ago";
        }
    }

    public bool HasSignagePlaylists => SignagePlaylists.Count > 0;

    private static DateTimeOffset? ParseSignageTimestamp(string? value)
    {
        // `AssumeUniversal` treats strings without a zone as UTC, and `AdjustToUniversal` returns
        // the result with a zero offset. Null or blank input fails the parse and yields null.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return null;
        }
        return parsed;
    }

    /// <summary>
    /// Recompute every derived signage property from the loaded screen row:
    /// name, location, picker selections + playlist pick.
    /// </summary>
    /// <remarks>
    /// A field is re-seeded only while it still equals what the last seed
    /// showed, so a refreshed screen row does not overwrite the operator's
    /// edits. Runs inside <c>AutoSave.Suspend()</c>.
    /// </remarks>
    private void RefreshSignageScreenDerived()
    {
        using (AutoSave.Suspend())
        {
            var screen = RegisteredScreen;
            var seed = _seededScreen;

            // `Untouched` is true when there is no previous seed (first load), so every field
            // seeds. Example: the seeded name was "Lobby", the operator typed "Lobby 2", and the
            // server now says "Front". "Lobby 2" differs from "Lobby", so the edit is kept. Had
            // the field still read "Lobby", it would become "Front".
            bool Untouched(object? current, object? seeded) =>
                seed is null || object.Equals(current, seeded);

            // Comparisons use the local `seed` captured above, so the new baseline is stored
            // before them without affecting the checks. `SignageScreenDirty` needs a non-null
            // `_seededScreen`.
            _seededScreen = screen;
            if (Untouched(SignageScreenName, seed?.Name ?? ""))
            {
                SignageScreenName = screen?.Name ?? "";
            }
            if (Untouched(SignageScreenLocation, seed?.Location ?? ""))
            {
                SignageScreenLocation = screen?.Location ?? "";
            }
            // Both sides go through `MatchSignageChoice`, so a server value missing from the
            // options maps to null on both sides and counts as untouched.
            if (Untouched(SelectedSignageOrientation, MatchSignageChoice(SignageOrientationOptions, seed?.Orientation)))
            {
                SelectedSignageOrientation = MatchSignageChoice(SignageOrientationOptions, screen?.Orientation);
            }
            if (Untouched(SelectedSignageTransition, MatchSignageChoice(SignageTransitionOptions, seed?.Transition)))
            {
                SelectedSignageTransition = MatchSignageChoice(SignageTransitionOptions, screen?.Transition);
            }
            if (Untouched(SelectedSignageVideoProfile, MatchSignageChoice(SignageVideoProfileOptions, seed?.VideoProfile)))
            {
                SelectedSignageVideoProfile = MatchSignageChoice(SignageVideoProfileOptions, screen?.VideoProfile);
            }
            if (Untouched(SignagePlace, seed?.Place ?? ""))
            {
                SignagePlace = screen?.Place ?? "";
            }
            // Coordinates are compared as text, so an operator entry of "51.50" against a seed
            // formatted as "51.5" counts as edited and is kept.
            if (Untouched(SignageLatitude, FormatSignageCoordinate(seed?.Latitude)))
            {
                SignageLatitude = FormatSignageCoordinate(screen?.Latitude);
            }
            if (Untouched(SignageLongitude, FormatSignageCoordinate(seed?.Longitude)))
            {
                SignageLongitude = FormatSignageCoordinate(screen?.Longitude);
            }
            // These getters read `RegisteredScreen` directly rather than backing fields, so they
            // need explicit change notifications whenever the screen row is replaced.
            OnPropertyChanged(nameof(SignageLocationError));
            OnPropertyChanged(nameof(IsSignageRegistered));
            OnPropertyChanged(nameof(SignageConfigVersionText));
            OnPropertyChanged(nameof(IsSignageOnline));
            OnPropertyChanged(nameof(SignageLastSeenText));
            OnPropertyChanged(nameof(CanIdentify));
            OnPropertyChanged(nameof(CanRefresh));
            OnPropertyChanged(nameof(CanReloadConfig));
            OnPropertyChanged(nameof(CanClearCache));
            OnPropertyChanged(nameof(CanReboot));
            OnPropertyChanged(nameof(HasScreenControls));
            OnPropertyChanged(nameof(HasSignageTelemetry));
            OnPropertyChanged(nameof(SignagePlayerBuildText));
            OnPropertyChanged(nameof(SignageUptimeText));
            OnPropertyChanged(nameof(SignageReportedResolutionText));
            OnPropertyChanged(nameof(HasSignageResolutionDrift));
            // Playlist seeding runs last, still inside the suspension, and uses the same
            // pending-pick rule as `LoadSignageAsync`.
            SyncSelectedSignagePlaylist();
        }
    }

    /// <summary>
    /// The choice dirty flags compare against the current `RegisteredScreen`, not the seed,
    /// ignoring case. A null selection is never dirty, so it never adds the column to a patch.
    /// </summary>
    private bool SignageOrientationDirty =>
        SelectedSignageOrientation is not null &&
        !string.Equals(
            SelectedSignageOrientation.Value,
            RegisteredScreen?.Orientation ?? "", StringComparison.OrdinalIgnoreCase);

    private bool SignageTransitionDirty =>
        SelectedSignageTransition is not null &&
        !string.Equals(
            SelectedSignageTransition.Value,
            RegisteredScreen?.Transition ?? "", StringComparison.OrdinalIgnoreCase);

    private bool SignageVideoProfileDirty =>
        SelectedSignageVideoProfile is not null &&
        !string.Equals(
            SelectedSignageVideoProfile.Value,
            RegisteredScreen?.VideoProfile ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Place is trimmed and compared case-sensitively, unlike the choice fields. For example, "
    /// Hall " against "Hall" is clean, but "hall" is dirty.
    /// </summary>
    private bool SignagePlaceDirty =>
        !string.Equals(
            (SignagePlace ?? "").Trim(),
            RegisteredScreen?.Place ?? "", StringComparison.Ordinal);

    /// <summary>
    /// An unparseable-or-out-of-range entry counts as NOT dirty (it only
    /// surfaces the location error and never reaches the PATCH).
    /// </summary>
    private bool SignageLatitudeDirty =>
        TryParseSignageCoordinate(SignageLatitude, SignageLatMin, SignageLatMax, out var parsed) &&
        parsed != RegisteredScreen?.Latitude;

    /// <summary>
    /// Compared as nullable doubles. A blank entry parses to null, so it is dirty whenever the
    /// server holds a value, and the patch then sends null for that column.
    /// </summary>
    private bool SignageLongitudeDirty =>
        TryParseSignageCoordinate(SignageLongitude, SignageLonMin, SignageLonMax, out var parsed) &&
        parsed != RegisteredScreen?.Longitude;

    /// <summary>
    /// Whether the screen record's own fields (name / location / orientation
    /// / transition / video profile / playlist / place / coordinates) are dirty.
    /// </summary>
    private bool SignageScreenDirty =>
        _seededScreen is not null &&
        !string.IsNullOrWhiteSpace(RegisteredScreen?.Id) &&
        (PlaylistDirty || SignageNameDirty || SignageLocationDirty ||
            SignageOrientationDirty || SignageTransitionDirty ||
            SignageVideoProfileDirty || SignagePlaceDirty ||
            SignageLatitudeDirty || SignageLongitudeDirty);

    /// <summary>
    /// The vibration toggle or sensitivity differs from its baseline while vibration is editable.
    /// </summary>
    private bool SafeVibrationDirty =>
        IsVibrationEditable &&
        (VibrationEnabled != _baselineVibrationEnabled ||
         VibrationSensitivity != _baselineVibrationSensitivity);

    /// <summary>
    /// Two-factor or PIN differs from its baseline while the safe settings are editable.
    /// </summary>
    private bool SafeSettingsDirty =>
        IsSafeSettingsEditable &&
        (TwoFactorEnabled != _baselineTwoFactor ||
         !string.Equals(SafePin ?? "", _baselinePin, StringComparison.Ordinal));

    /// <summary>
    /// Test seam: intercepts the screens-row patch (which maps to
    /// <see cref="ApiService.UpdateSignageScreenAsync"/> in production) without an HTTP call.
    /// Null = real ApiService path.
    /// </summary>
    internal Func<string, Dictionary<string, object?>, Task<global::App.Models.SignageScreenMutationResponse>>? ScreensRowPatchForTesting { get; set; }

    /// <summary>
    /// Does the screen row's store/zone disagree with the device's saved baseline?
    /// </summary>
    private bool ScreensRowDrifted
    {
        // Requires a screen with a non-blank id. Null store and zone values on either side are
        // treated as "" and compared ignoring case.
        get => RegisteredScreen is { Id: { } id } && !string.IsNullOrWhiteSpace(id)
            && (!string.Equals(RegisteredScreen.StoreId ?? "", _baselineStoreId ?? "", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(RegisteredScreen.ZoneId ?? "", _baselineZoneId ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Dirty only while a device save has flagged the sync and the row still disagrees with the
    /// baseline.
    /// </summary>
    private bool ScreensRowSyncDirty => ScreensRowSyncPending && ScreensRowDrifted;

    /// <summary>
    /// Pushes the baseline store/zone onto the screen row; throws on failure and clears
    /// <c>ScreensRowSyncPending</c> inside <c>AutoSave.Suspend()</c> on success.
    /// </summary>
    private async Task CommitScreensRowStoreZoneAsync()
    {
        // The failure text is rethrown as an exception so the caller treats the save as failed.
        // `ScreensRowSyncPending` stays true on failure, so the sync remains dirty.
        var failure = await SyncScreensRowStoreZoneAsync(_baselineStoreId, _baselineZoneId);
        if (failure != null)
        {
            throw new InvalidOperationException(failure);
        }
        using (AutoSave.Suspend())
        {
            // Suspended so that clearing the flag does not itself start another autosave round.
            ScreensRowSyncPending = false;
        }
    }

    /// <summary>
    /// Writes store_id / zone_id onto the screen row for this player where they differ and
    /// captures the returned config version. Returns the error message on failure, otherwise null.
    /// </summary>
    internal async Task<string?> SyncScreensRowStoreZoneAsync(string? storeId, string? zoneId)
    {
        var screen = RegisteredScreen;
        // With no screen record there is nothing to sync, and that is reported as success (null).
        if (screen is not { Id: { } id } || string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        var storeMatches = string.Equals(screen.StoreId ?? "", storeId ?? "", StringComparison.OrdinalIgnoreCase);
        var zoneMatches = string.Equals(screen.ZoneId ?? "", zoneId ?? "", StringComparison.OrdinalIgnoreCase);
        if (storeMatches && zoneMatches)
        {
            return null;
        }
        try
        {
            // Only the columns that differ are sent. This endpoint uses snake_case keys, while the
            // device endpoint below uses camelCase.
            var fields = new Dictionary<string, object?>();
            if (!storeMatches)
            {
                fields["store_id"] = storeId;
            }
            if (!zoneMatches)
            {
                fields["zone_id"] = zoneId;
            }
            // The test hook, when set, replaces the HTTP call with the same signature.
            var patch = ScreensRowPatchForTesting ?? ApiService.Instance.UpdateSignageScreenAsync;
            var response = await patch(id, fields);
            using (AutoSave.Suspend())
            {
                // The local row is updated from the snapshot taken at entry, using the values sent
                // plus the server's new config version, instead of refetching.
                RegisteredScreen = screen with
                {
                    StoreId = storeMatches ? screen.StoreId : storeId,
                    ZoneId = zoneMatches ? screen.ZoneId : zoneId,
                    ConfigVersion = response.ConfigVersion
                };
            }
            return null;
        }
        catch (Exception exception)
        {
            AppLog.Instance.Error("Devices", "Screens-row store/zone sync failed for device " + Device.Id, exception);
            // Errors are logged and returned as text rather than thrown.
            // `CommitScreensRowStoreZoneAsync` converts them to an exception.
            return exception.Message;
        }
    }

    private async Task SaveDeviceFieldsAsync()
    {
        if (string.IsNullOrWhiteSpace(Device.Id))
        {
            throw new InvalidOperationException("this device has no id to write to");
        }
        // The name is trimmed. Store and zone are null when no option is selected, and null is
        // sent as-is.
        var name = EditableDeviceName.Trim();
        var storeId = SelectedStoreOption?.Id;
        var zoneId = SelectedZoneOption?.Id;
        await ApiService.Instance.UpdateDeviceAsync(
            Device.Id,
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["deviceName"] = name,
                ["storeId"] = storeId,
                ["zoneId"] = zoneId
            });
        // Baselines move only after the call returns. If it throws, they keep their old values and
        // the fields stay dirty.
        _baselineName = name;
        _baselineStoreId = storeId;
        _baselineZoneId = zoneId;
        // The cached device list entry is replaced with an updated record copy, matched by id
        // ignoring case. It is left alone if the device is not in the cache.
        var index = _allDevices.FindIndex(d => string.Equals(d.Id, Device.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _allDevices[index] = _allDevices[index] with
            {
                DeviceName = name,
                StoreId = storeId,
                ZoneId = zoneId
            };
        }
        // The route title mirrors the device name.
        Route.Title = name;
        // Both the route title and the navigation header follow the saved name.
        NavigationService.Instance.CurrentTitle = name;
        // When the store/zone changed, the screen row has to follow.
        if (ScreensRowDrifted)
        {
            // Drift is measured against the baselines just updated above. Only here is the flag
            // raised; `CommitScreensRowStoreZoneAsync` clears it.
            ScreensRowSyncPending = true;
        }
    }

    private async Task SaveProductServiceAsync()
    {
        if (string.IsNullOrWhiteSpace(Device.Id))
        {
            throw new InvalidOperationException("this device has no id to write to");
        }
        // The fingerprint is taken before the await, so the baseline reflects exactly what was
        // sent. Edits made during the request stay dirty afterwards.
        var sent = ProductService.Fingerprint();
        var serialNumber = ProductService.SerialNumberValue;
        // Copies `ToFields` into a dictionary with a case-insensitive comparer, matching the shape
        // of the device-name save.
        var fields = new Dictionary<string, object?>(ProductService.ToFields(), StringComparer.OrdinalIgnoreCase);
        await ApiService.Instance.UpdateDeviceAsync(Device.Id, fields);
        _baselineProductService = sent;
        var index = _allDevices.FindIndex(d => string.Equals(d.Id, Device.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            // Only the serial number is mirrored into the cached device list.
            _allDevices[index] = _allDevices[index] with { SerialNumber = serialNumber };
        }
    }

    private async Task SaveSignageScreenAsync()
    {
        var screen = RegisteredScreen;
        if (screen is not { Id: { } id } || string.IsNullOrWhiteSpace(id))
        {
            // A missing or blank screen id throws, so the caller sees the save as failed.
            throw new InvalidOperationException("this device has no screen record to write to");
        }
        // Dirty flags and values are captured before the await. Afterwards `RegisteredScreen`
        // changes and the flags would no longer reflect what was sent.
        var nameDirty = SignageNameDirty;
        var locationDirty = SignageLocationDirty;
        var orientationDirty = SignageOrientationDirty;
        var transitionDirty = SignageTransitionDirty;
        var videoProfileDirty = SignageVideoProfileDirty;
        var playlistDirty = PlaylistDirty;
        var placeDirty = SignagePlaceDirty;
        var latitudeDirty = SignageLatitudeDirty;
        var longitudeDirty = SignageLongitudeDirty;
        var name = (SignageScreenName ?? "").Trim();
        var location = (SignageScreenLocation ?? "").Trim();
        var orientation = SelectedSignageOrientation?.Value;
        var transition = SelectedSignageTransition?.Value;
        var videoProfile = SelectedSignageVideoProfile?.Value;
        var playlistId = SelectedSignagePlaylist?.Id;
        var place = (SignagePlace ?? "").Trim();
        // When the text does not parse, the matching dirty flag is already false, so the null out
        // value never reaches the patch.
        TryParseSignageCoordinate(SignageLatitude, SignageLatMin, SignageLatMax, out var latitude);
        TryParseSignageCoordinate(SignageLongitude, SignageLonMin, SignageLonMax, out var longitude);
        // Only dirty fields ride the patch — the other columns keep their
        // server values.
        var fields = new Dictionary<string, object?>();
        if (nameDirty) fields["name"] = name;
        if (locationDirty) fields["location"] = location;
        if (orientationDirty) fields["orientation"] = orientation;
        if (transitionDirty) fields["transition"] = transition;
        if (videoProfileDirty) fields["video_profile"] = videoProfile;
        if (playlistDirty) fields["playlist_id"] = playlistId;
        if (placeDirty) fields["place"] = place;
        if (latitudeDirty) fields["latitude"] = latitude;
        if (longitudeDirty) fields["longitude"] = longitude;
        // The response supplies the new config version, stored below.
        var response = await ApiService.Instance.UpdateSignageScreenAsync(id, fields);
        using (AutoSave.Suspend())
        {
            // Sent fields are folded into the local row. Because the dirty flags compare against
            // `RegisteredScreen`, those fields read clean once this assignment lands. Unsent
            // fields keep their previous values.
            RegisteredScreen = screen with
            {
                Name = nameDirty ? name : screen.Name,
                Location = locationDirty ? location : screen.Location,
                Orientation = orientationDirty ? orientation : screen.Orientation,
                Transition = transitionDirty ? transition : screen.Transition,
                VideoProfile = videoProfileDirty ? videoProfile : screen.VideoProfile,
                PlaylistId = playlistDirty ? playlistId : screen.PlaylistId,
                Place = placeDirty ? place : screen.Place,
                Latitude = latitudeDirty ? latitude : screen.Latitude,
                Longitude = longitudeDirty ? longitude : screen.Longitude,
                ConfigVersion = response.ConfigVersion
            };
        }
    }

    /// <summary>The selected option when its value matches, else null.</summary>
    private static SignageChoice? MatchSignageChoice(IReadOnlyList<SignageChoice> options, string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase));

    // === Screen controls ===

    /// <summary>True when the screen's advertised capabilities include <paramref name="verb"/>.</summary>
    private bool HasSignageCapability(string verb) =>
        RegisteredScreen?.Capabilities?.Any(c => string.Equals(c, verb, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// The capability names here match the verb strings the screen commands below send.
    /// </summary>
    public bool CanIdentify => HasSignageCapability("identify");

    public bool CanRefresh => HasSignageCapability("refresh");

    public bool CanReloadConfig => HasSignageCapability("reload_config");

    public bool CanClearCache => HasSignageCapability("clear_cache");

    public bool CanReboot => HasSignageCapability("reboot");

    /// <summary>True when the panel has at least one capability to render controls for.</summary>
    public bool HasScreenControls => CanIdentify || CanRefresh || CanReloadConfig || CanClearCache || CanReboot;

    // === Telemetry ===

    private SignageTelemetry? SignageTelemetry => RegisteredScreen?.Telemetry;

    /// <summary>True when any structured telemetry value is present (or the reported resolution).</summary>
    public bool HasSignageTelemetry =>
        SignageTelemetry is not null
        && (!string.IsNullOrWhiteSpace(SignagePlayerBuildText)
            || SignageTelemetry.UptimeSeconds.HasValue
            || !string.IsNullOrWhiteSpace(SignageReportedResolutionText));

    public string SignagePlayerBuildText =>
        string.IsNullOrWhiteSpace(SignageTelemetry?.PlayerVersion)
            ? "—"
            : SignageTelemetry!.PlayerVersion!;

    public string SignageUptimeText => FormatUptime(SignageTelemetry?.UptimeSeconds);

    public string SignageReportedResolutionText
    {
        get
        {
            // The telemetry resolution is preferred, with the screen row's own field as fallback,
            // and an em dash when neither is set.
            var resolution = SignageTelemetry?.ReportedResolution;
            if (string.IsNullOrWhiteSpace(resolution))
            {
                resolution = RegisteredScreen?.ReportedResolution;
            }
            return string.IsNullOrWhiteSpace(resolution) ? "—" : resolution!;
        }
    }

    /// <summary>True when the panel's reported resolution drifts from the authored layout's.</summary>
    public bool HasSignageResolutionDrift => RegisteredScreen?.ResolutionDrift ?? false;

    /// <summary>
    /// Examples: 90061 s gives "1d 1h", 3700 gives "1h 1m", 59 gives "59s", and null or negative
    /// gives "—". Each tier shows at most two units.
    /// </summary>
    private static string FormatUptime(long? seconds)
    {
        if (!seconds.HasValue || seconds.Value < 0)
        {
            return "—";
        }
        var span = TimeSpan.FromSeconds(seconds.Value);
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays}d {span.Hours}h";
        }
        if (span.TotalHours >= 1)
        {
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        }
        if (span.TotalMinutes >= 1)
        {
            return $"{(int)span.TotalMinutes}m";
        }
        return $"{(int)span.TotalSeconds}s";
    }

    /// <summary>
    /// Point the picker at the loaded playlist of the screen's playlist id —
    /// matched by id.
    /// </summary>
    private void SyncSelectedSignagePlaylist()
    {
        // If the current pick already equals the server id, it becomes the new seed. For example,
        // after a playlist save the pick stops being pending.
        var target = RegisteredScreen?.PlaylistId;
        if (SelectedSignagePlaylist is { } current && string.Equals(current.Id ?? "", target ?? "", StringComparison.OrdinalIgnoreCase))
        {
            _seededPlaylistId = current.Id;
        }
        // An unsaved pick is not re-seeded over.
        if (PlaylistPickIsPending)
        {
            return;
        }
        // A blank server playlist id leaves the current selection as it is.
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }
        var match = SignagePlaylists.FirstOrDefault(
            p => string.Equals(p.Id, target, StringComparison.OrdinalIgnoreCase));
        // The server id may not be in the loaded list yet. The selection and seed are then left
        // unchanged, and `LoadSignageAsync` calls this again after filling the list.
        if (match is null)
        {
            return;
        }
        // The selection is set before the seed id, and both hold the same playlist, so the pick is
        // not pending afterwards.
        SelectedSignagePlaylist = match;
        _seededPlaylistId = match.Id;
    }

    // === Screen commands ===

    [RelayCommand]
    private Task IdentifyScreen() => QueueScreenCommandAsync("identify", "Identify signal sent — the screen should flash its name.");

    /// <summary>
    /// Each command passes a capability verb and the success text to `QueueScreenCommandAsync`.
    /// </summary>
    [RelayCommand]
    private Task RefreshScreen() => QueueScreenCommandAsync("refresh", "Refresh queued — the screen reloads its content shortly.");

    [RelayCommand]
    private Task ReloadScreenConfig() => QueueScreenCommandAsync("reload_config", "Reload-config queued — the screen re-reads its settings shortly.");

    [RelayCommand]
    private Task ClearScreenCache() => QueueScreenCommandAsync("clear_cache", "Clear-cache queued — the screen empties its media cache shortly.");

    [RelayCommand]
    private Task RebootScreen() => QueueScreenCommandAsync("reboot", "Reboot queued — the screen restarts shortly.");

    /// <summary>
    /// Queue a screen command on the registered screen. The outcome lands on
    /// <c>SignageStatusMessage</c> or <c>SignageErrorMessage</c>.
    /// </summary>
    private async Task QueueScreenCommandAsync(string verb, string successMessage)
    {
        // With no registered screen, this returns silently and leaves both messages unchanged.
        var screenId = RegisteredScreen?.Id;
        if (string.IsNullOrWhiteSpace(screenId))
        {
            return;
        }
        // Both messages are cleared first, so only this command's outcome is shown.
        SignageErrorMessage = null;
        SignageStatusMessage = null;
        try
        {
            var queued = await ApiService.Instance.QueueSignageCommandAsync(screenId, verb);
            // A false result is reported to the operator as the screen not advertising the verb.
            // An exception is shown with its message and logged.
            if (queued)
            {
                SignageStatusMessage = successMessage;
            }
            else
            {
                SignageErrorMessage = "This screen hasn't advertised the '" + verb +
                    "' command, so it can't run it right now.";
            }
        }
        catch (Exception exception)
        {
            SignageErrorMessage = "Couldn't queue " + verb + ": " + exception.Message;
            AppLog.Instance.Error("Signage", "Queue command '" + verb + "' failed for screen " + screenId, exception);
        }
    }

    /// <summary>
    /// Open the page designer for this screen and its playlist.
    /// </summary>
    [RelayCommand]
    private void OpenSignagePageDesigner()
    {
        // The designer receives the screen id, a display name (the device name when the screen
        // name is blank), the playlist id, and `ApplyPageSaveResultAsync` as its save callback.
        var designer = new SignageDesignerViewModel(
            RegisteredScreen?.Id,
            string.IsNullOrWhiteSpace(RegisteredScreen?.Name) ? Device.DeviceName : RegisteredScreen.Name,
            RegisteredScreen?.PlaylistId,
            ApplyPageSaveResultAsync,
            "deviceManager");
        NavigationService.Instance.NavigateTo(designer, "Page designer");
    }

    /// <summary>
    /// Open the standalone signage content manager and load it.
    /// </summary>
    [RelayCommand]
    private async Task OpenSignageManagerAsync()
    {
        // Navigates first and loads afterwards, so the page is shown while its data loads.
        var page = new SignageManagerViewModel();
        NavigationService.Instance.NavigateTo(page, "Signage content");
        await page.LoadAsync();
    }

    // === Safe + Visitation panels ===

    public void EnsureVisitationLoaded()
    {
        // Acts only for visitor terminals and only on the first call. The flag is set before the
        // load starts and stays set even if the load fails. The task is not awaited;
        // `LoadVisitationAsync` catches its own errors.
        if (!IsVisitationTerminal || _visitationLoadStarted)
        {
            return;
        }
        _visitationLoadStarted = true;
        _ = LoadVisitationAsync();
    }

    public async Task LoadVisitationAsync()
    {
        IsVisitationLoading = true;
        VisitationStatusMessage = null;
        try
        {
            // Policy loads before design. If the policy load throws, the design load is skipped
            // and the error text is shown.
            await ReloadVisitationPolicyAsync();
            await LoadDesignAsync();
        }
        catch (Exception exception)
        {
            VisitationStatusMessage = "Failed to load visitor terminal data: " + exception.Message;
        }
        finally
        {
            IsVisitationLoading = false;
        }
    }

    public async Task ReloadVisitationPolicyAsync()
    {
        var policies = await ApiService.Instance.GetVisitationPoliciesAsync();
        // Only the first returned policy is used, and none means no policy.
        _currentVisitationPolicy = policies.FirstOrDefault();
        HasVisitationPolicy = _currentVisitationPolicy is not null;
        // `UpdatedAt` is preferred, with `CreatedAt` used when it is null.
        VisitationPolicySummary = _currentVisitationPolicy is null
            ? "No policy stored yet."
            : "Policy stored · updated "
              + FormatVisitationTimestamp(_currentVisitationPolicy.UpdatedAt
                                          ?? _currentVisitationPolicy.CreatedAt);
    }

    [RelayCommand]
    private void EditVisitationPolicy()
    {
        // The editor receives this view model and the current policy, which may be null.
        var editor = new PolicyEditorViewModel(this, _currentVisitationPolicy);
        NavigationService.Instance.NavigateTo(editor, "Visitor Policy");
    }

    [RelayCommand]
    private async Task OpenVisitorManagerAsync()
    {
        var page = new VisitorManagerViewModel();
        NavigationService.Instance.NavigateTo(page, "Visitor Manager");
        await page.LoadAsync();
    }

    private static string FormatVisitationTimestamp(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return "—";
        }
        // This parse uses the current culture, unlike `ParseSignageTimestamp`. An unparseable
        // value is returned raw, and a parsed one is shown in local time as `yyyy-MM-dd HH:mm`.
        if (!DateTimeOffset.TryParse(iso, out var parsed))
        {
            return iso;
        }
        return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}
