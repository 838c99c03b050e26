/*
 * Drives the device screens end to end against a backend reached through the shared ApiService
 * singleton. It covers the Device Manager tree and its filters, the device detail page with its
 * safe, signage, concierge and visitation sections, the signage manager and designer, and the NFC
 * scan overlay. Every test first waits for sign-in and for the login page to hand over to the
 * dashboard. It then creates its own devices through the API or opens seeded ones by id, drives
 * view models and commands directly, and checks both the view model state and what the API returns
 * afterwards. Navigation goes through the NavigationService singleton, so the current page after a
 * command is how a test sees where the app went.
 */
using System.Diagnostics;
using System.Text.Json;
using App.Models;
using App.Services;
using App.Services.DeviceServices;
using App.ViewModels;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace App.Tests;

/// <summary>
/// Each fact runs under the Avalonia headless platform through AvaloniaFact, so view models,
/// windows and the UI dispatcher work without a display.
/// </summary>
public class DevicesTests
{
    /// <summary>
    /// Helpers and tests read stored state back through this one instance, so its cache is shared;
    /// one test clears it to make zones arrive late.
    /// </summary>
    static ApiService Api => ApiService.Instance;

    /// <summary>
    /// Polls every 25 ms and fails once more than ms milliseconds have passed; with the default
    /// 8000 ms an unmet condition fails after roughly 320 polls. Awaiting the delay yields, so work
    /// the app posts can run between checks.
    /// </summary>
    static async Task Until(Func<bool> done, string what, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Assert.Fail throws, which ends the loop; the message names what was being awaited.
            if (clock.ElapsedMilliseconds > ms) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(25);
        }
    }

    /// <summary>Signed in, with the app's start behind us: each test starts the app anew, and its
    /// login page signs in silently and then opens the dashboard as the root.</summary>
    static async Task SignedIn()
    {
        await Backend.SignedIn();
        // Waits at most 120 × 25 ms, about three seconds, for the login page to stop being
        // current; unlike Until it does not fail on timeout, so a slow login lets the test go on.
        for (var i = 0; i < 120 && NavigationService.Instance.CurrentPage is LoginViewModel; i++) await Task.Delay(25);
    }

    /// <summary>A device of our own, created as the app creates one (its own Guid id).</summary>
    static async Task<DeviceRecord> NewDevice(string type, string store = "store-oslo", string zone = "zone-oslo-back",
        object[]? links = null, string? id = null)
    {
        // The name is the type, a space and a 32-digit hex Guid, cut to 20 characters: for
        // SmartLock that keeps "SmartLock " plus ten hex digits. A passed id lets tests build
        // devices that point at each other before both exist.
        var created = await Api.CreateDeviceAsync(new
        {
            id = id ?? Guid.NewGuid().ToString(), deviceName = $"{type} {Guid.NewGuid():N}"[..20], deviceType = type,
            storeId = store, zoneId = zone, deviceStatus = "Online", deviceLinks = links ?? [],
        });
        // Assert.IsType fails the test when the API returns null or another type, so callers
        // always get a record.
        return Assert.IsType<DeviceRecord>(created);
    }

    static async Task<DevicesViewModel> LoadedManager()
    {
        var manager = new DevicesViewModel();
        await manager.LoadAsync();
        // More than one store chip must be present, since the first chip is the one restored as
        // the selection below.
        await Until(() => manager.Stores.Count > 1, "the store chips");
        // Zones load after the stores; a store picked before then shows no zone chips.
        await Until(() =>
        {
            // Each poll briefly selects store-oslo to read HasZones, then switches back to the
            // first store so the manager is left on its first chip.
            manager.SelectedStore = manager.Stores.First(s => s.Id == "store-oslo");
            var zonesLoaded = manager.HasZones;
            manager.SelectedStore = manager.Stores[0];
            return zonesLoaded;
        }, "the zones");
        return manager;
    }

    /// <summary>A device's page opened from the Device Manager, as the program opens it (stores and zones loaded).</summary>
    static async Task<DeviceDetailViewModel> Opened(string deviceId)
    {
        // Fails the test if the id is not found; the new page is read from NavigationService,
        // since OpenRecordAsync only reports success.
        var manager = await LoadedManager();
        Assert.True(await manager.OpenRecordAsync(deviceId));
        return Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage);
    }

    /// <summary>
    /// Builds a detail page straight from a record, with empty store and zone lists and without
    /// navigating to it; the device list defaults to one holding just this device, which is all
    /// that link lookups see.
    /// </summary>
    static DeviceDetailViewModel Detail(DeviceRecord device, List<DeviceRecord>? all = null) =>
        new(device, [], [], all ?? [device]);

    /// <summary>
    /// Depth-first and pre-order, so a parent P with child C and grandchild G yields P, C, G. There
    /// is no visited set, so the recursion ends only when no Children chain loops back.
    /// </summary>
    static IEnumerable<DeviceNode> Flatten(IEnumerable<DeviceNode> nodes) => nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    // ---- Device Manager ----

    [AvaloniaFact]
    public async Task ManagerShowsTheStoreZoneDeviceTreeAndFilters()
    {
        await SignedIn();
        // A parent link on the child makes it hang under the parent instead of standing at the
        // root.
        var parent = await NewDevice("SmartLock");
        var child = await NewDevice("TemperatureSensor", links: [new { linkType = "parent", linkedDeviceId = parent.Id }]);
        // Two devices that are each other's parent, beside the ordinary roots.
        var (ringA, ringB) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        // ringA is created pointing at ringB before ringB exists, which is why NewDevice accepts
        // an id.
        await NewDevice("Camera", id: ringA, links: [new { linkType = "parent", linkedDeviceId = ringB }]);
        await NewDevice("Camera", id: ringB, links: [new { linkType = "parent", linkedDeviceId = ringA }]);

        var manager = await LoadedManager();
        // Assert.Single also proves the parent appears exactly once among the roots.
        var parentNode = Assert.Single(manager.FilteredDeviceNodes, n => n.Device.Id == parent.Id);
        Assert.Equal(child.Id, Assert.Single(parentNode.Children).Device.Id);
        // A child whose parent is shown is listed only under it, not again at the root.
        Assert.DoesNotContain(manager.FilteredDeviceNodes, n => n.Device.Id == child.Id);
        // Neither ring member can nest under the other without a loop, so both must show as roots.
        Assert.Contains(manager.FilteredDeviceNodes, n => n.Device.Id == ringA);
        Assert.Contains(manager.FilteredDeviceNodes, n => n.Device.Id == ringB);

        // No await follows the store pick, so the setter rebuilds FilteredDeviceNodes at once.
        manager.SelectedStore = manager.Stores.Single(s => s.Id == "store-bergen");
        Assert.True(manager.HasZones);
        // Flatten checks nested children as well as roots.
        Assert.All(Flatten(manager.FilteredDeviceNodes), n => Assert.Equal("store-bergen", n.Device.StoreId));
        manager.SelectedStore = manager.Stores.Single(s => s.Id == "store-oslo");
        // Zones is read after the store change, so it must already hold Oslo's zones, which
        // LoadedManager waited for.
        manager.SelectedZone = manager.Zones.Single(z => z.Id == "zone-oslo-back");
        Assert.Contains(manager.FilteredDeviceNodes, n => n.Device.Id == parent.Id);
        Assert.All(Flatten(manager.FilteredDeviceNodes), n => Assert.Equal("zone-oslo-back", n.Device.ZoneId));

        // Searching by the unique generated name leaves exactly one root, the parent itself.
        manager.SearchText = parent.DeviceName;
        Assert.Equal(parent.Id, Assert.Single(manager.FilteredDeviceNodes).Device.Id);
    }

    [AvaloniaFact]
    public async Task SelectingARowOpensItsDetailAndOpenByIdFindsIt()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var manager = await LoadedManager();

        // SelectDeviceCommand navigates without awaiting; the current page right after is that
        // row's detail.
        manager.SelectDeviceCommand.Execute(Flatten(manager.FilteredDeviceNodes).First(n => n.Device.Id == device.Id));
        Assert.Equal(device.Id, Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage).Device.Id);

        // Uppercasing the Guid id shows that the id lookup ignores case.
        Assert.True(await manager.OpenRecordAsync(device.Id!.ToUpperInvariant()));
        Assert.Equal(device.Id, Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage).Device.Id);
        // An unknown id returns false rather than throwing.
        Assert.False(await manager.OpenRecordAsync("no-such-device"));

        // Built before its store's zones are cached, the page picks the saved zone when they arrive.
        var stores = await Api.GetStoresAsync();
        // Clearing the cache after the stores are fetched leaves the store's zones uncached, so
        // the page starts with none.
        Api.ClearCache();
        var page = new DeviceDetailViewModel(device, stores, [], [device]);
        await Until(() => page.ZoneOptions.Count > 0, "the store's zones");
        // HasUnsavedEdits stays false: choosing the saved zone when the zones arrive does not
        // count as an edit.
        Assert.Equal(("zone-oslo-back", false), (page.SelectedZoneOption?.Id, page.AutoSave.HasUnsavedEdits));
    }

    [AvaloniaFact]
    public async Task AddDeviceFormCreatesTheDeviceInItsStoreAndZone()
    {
        await SignedIn();
        var form = new DeviceEditViewModel();
        // LoadAsync fills the category, vendor, device type, store and zone lists that the pickers
        // read from.
        await form.LoadAsync();
        var name = "Added " + Guid.NewGuid().ToString("N")[..8];

        form.DeviceName = name;
        form.SelectedCategory = form.Categories.First(c => c == "Access Control");
        // Single asserts that Access Control has exactly one vendor; the first type offered under
        // it is expected to be SmartLock, as the final check shows.
        form.SelectedVendor = form.Vendors.Single();
        form.SelectedDeviceType = form.DeviceTypeOptions.First();
        form.SelectedStore = form.Stores.Single(s => s.Id == "store-bergen");
        // Zones is read after the store is set, so it holds that store's zones.
        form.SelectedZone = form.Zones.Single(z => z.Id == "zone-bergen-entrance");
        form.IpAddress = "10.9.9.9";
        // ExecuteAsync waits for the create to finish, so the API can be queried right after.
        await form.CreateCommand.ExecuteAsync(null);

        Assert.Null(form.ErrorMessage);
        // The device is found by its unique name, since the form chooses the new id itself.
        var stored = Assert.Single(await Api.GetDevicesAsync(), d => d.DeviceName == name);
        Assert.Equal(("SmartLock", "store-bergen", "zone-bergen-entrance", "10.9.9.9"), (stored.DeviceType, stored.StoreId, stored.ZoneId, stored.IpAddress));
    }

    [AvaloniaFact]
    public async Task EditFromTheListSavesTheFormInPlace()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var manager = await LoadedManager();

        // Awaited before the form is read from the current page; the form opens in edit mode,
        // filled in from the record.
        await manager.EditDeviceCommand.ExecuteAsync(Flatten(manager.FilteredDeviceNodes).First(n => n.Device.Id == device.Id));
        var form = Assert.IsType<DeviceEditViewModel>(NavigationService.Instance.CurrentPage);
        Assert.True(form.IsEditMode);
        Assert.Equal(device.DeviceName, form.DeviceName);
        Assert.Equal("SmartLock", form.SelectedDeviceType?.DeviceType);

        form.DeviceName = "Renamed " + device.DeviceName;
        form.SelectedStore = form.Stores.Single(s => s.Id == "store-bergen");
        form.SelectedZone = form.Zones.Single(z => z.Id == "zone-bergen-floor");
        // In edit mode, changes save through AutoSave rather than a command; FlushAsync makes any
        // pending save complete before the API is read.
        await form.AutoSave.FlushAsync();

        var stored = await Api.GetDeviceAsync(device.Id!);
        Assert.Equal(("Renamed " + device.DeviceName, "store-bergen", "zone-bergen-floor"), (stored!.DeviceName, stored.StoreId, stored.ZoneId));
    }

    [AvaloniaFact]
    public async Task DeleteFromTheListAsksFirstThenRemovesTheDevice()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var manager = await LoadedManager();
        var node = Flatten(manager.FilteredDeviceNodes).First(n => n.Device.Id == device.Id);

        // Asking only opens a confirmation that names the device; nothing is deleted yet.
        manager.AskDeleteDeviceCommand.Execute(node);
        Assert.True(manager.IsConfirmingDeleteDevice);
        Assert.Contains(device.DeviceName!, manager.DeleteDevicePrompt);
        // Confirming deletes on the server, closes the prompt and drops the row from the tree.
        await manager.ConfirmDeleteDeviceCommand.ExecuteAsync(null);

        Assert.False(manager.IsConfirmingDeleteDevice);
        Assert.DoesNotContain(Flatten(manager.FilteredDeviceNodes), n => n.Device.Id == device.Id);
        // GetDeviceAsync returns null for a device that no longer exists.
        Assert.Null(await Api.GetDeviceAsync(device.Id!));
    }

    [AvaloniaFact]
    public async Task SignalRPatchesUpdateAddAndRemoveRows()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var manager = await LoadedManager();

        // Notifications carry the record as JSON in web casing, built by Json below; with copies
        // the record, changing only the named fields.
        Json(out var updated, device with { DeviceName = "Patched name", DeviceStatus = "Error" });
        // Returns true when the patch is applied; the row's name and status then come from the
        // payload.
        Assert.True(manager.ApplyNotification(new NotificationPayload { Action = "updated", EntityId = device.Id, Response = updated }));
        var row = Flatten(manager.FilteredDeviceNodes).Single(n => n.Device.Id == device.Id);
        Assert.Equal(("Patched name", "Error"), (row.DeviceName, row.Device.DeviceStatus));

        Json(out var added, device with { Id = Guid.NewGuid().ToString(), DeviceName = "Arrived by patch" });
        // The create works without an EntityId, so the new row comes from the Response alone.
        Assert.True(manager.ApplyNotification(new NotificationPayload { Action = "created", Response = added }));
        Assert.Contains(manager.FilteredDeviceNodes, n => n.DeviceName == "Arrived by patch");

        var page = Detail(device);
        // The detail page ignores an update for another id, returns false and keeps its Online
        // status.
        Assert.False(page.ApplyNotification(new NotificationPayload { Action = "updated", EntityId = "another-device", Response = updated }));
        Assert.True(page.IsDeviceOnline);
        Assert.True(page.ApplyNotification(new NotificationPayload { Action = "updated", EntityId = device.Id, Response = updated }));
        Assert.True(page.IsDeviceError);

        // Deleting a present id returns true; the same delete again returns false, since nothing
        // is left to remove.
        Assert.True(manager.ApplyNotification(new NotificationPayload { Action = "deleted", EntityId = device.Id }));
        Assert.DoesNotContain(Flatten(manager.FilteredDeviceNodes), n => n.Device.Id == device.Id);
        Assert.False(manager.ApplyNotification(new NotificationPayload { Action = "deleted", EntityId = device.Id }));

        // Details that arrive after a patch and a delete keep both.
        var details = new TaskCompletionSource();
        // Two local records that are not on the server; the manager below gets its data only from
        // the delegates.
        DeviceRecord kept = device with { Id = "kept", DeviceName = "Kept" }, gone = device with { Id = "gone", DeviceName = "Gone" };
        // The delegates supply the device list, the stores, the zones by store and a per-device
        // detail fetch; the detail fetch waits on the TaskCompletionSource, so the test decides
        // when details land.
        var early = new DevicesViewModel(new DeviceListDataRequests(() => Task.FromResult(new List<DeviceRecord> { kept, gone }),
            () => Task.FromResult(new List<Store>()), () => Task.FromResult(new Dictionary<string, List<ZoneInfo>>()),
            async id => { await details.Task; return (id == "kept" ? kept : gone) with { DeviceName = "Detail" }; }));
        // LoadAsync returns with the list in place while the detail fetches are still waiting;
        // they finish on AuxiliaryLoadTask.
        await early.LoadAsync();
        Json(out var patched, kept with { DeviceName = "Patched" });
        Assert.True(early.ApplyNotification(new NotificationPayload { Action = "updated", EntityId = "kept", Response = patched }));
        Assert.True(early.ApplyNotification(new NotificationPayload { Action = "deleted", EntityId = "gone" }));
        // Releasing the details now makes them arrive after both the patch and the delete.
        details.SetResult();
        await early.AuxiliaryLoadTask;
        // Single proves the late detail did not bring the deleted device back, and "Patched"
        // proves the late detail's "Detail" name did not overwrite the newer patch.
        Assert.Equal("Patched", Assert.Single(early.FilteredDeviceNodes).DeviceName);
    }

    // ---- Device Detail ----

    [AvaloniaFact]
    public async Task ForcedStatusConnectAndKioskAutoAreWrittenToTheDevice()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var page = Detail(device);

        // Each forced status is written to the server and shows in the page's status flags.
        await page.ForceMaintenanceCommand.ExecuteAsync(null);
        Assert.True(page.IsDeviceMaintenance);
        Assert.Equal("Maintenance", (await Api.GetDeviceAsync(device.Id!))!.DeviceStatus);
        await page.ForceOfflineCommand.ExecuteAsync(null);
        Assert.True(page.IsDeviceOffline);
        Assert.Equal("Offline", (await Api.GetDeviceAsync(device.Id!))!.DeviceStatus);

        // CanConnect starts true; after connecting it turns false and a connection string is
        // shown.
        Assert.True(page.CanConnect);
        await page.ConnectCommand.ExecuteAsync(null);
        Assert.Null(page.ConnectError);
        Assert.False(page.CanConnect);
        Assert.True(page.HasConnectionString);
        // Connected is read back from the server record, not from the page.
        Assert.True((await Api.GetDeviceAsync(device.Id!))!.Connected);

        // After a forced Maintenance status the signage display is not on Auto until
        // SetKioskAutoCommand writes the status "Auto".
        var kiosk = Detail(await NewDevice("SignageDisplay"));
        await kiosk.ForceMaintenanceCommand.ExecuteAsync(null);
        Assert.False(kiosk.IsCurrentlyAuto);
        await kiosk.SetKioskAutoCommand.ExecuteAsync(null);
        Assert.True(kiosk.IsCurrentlyAuto);
        Assert.Equal("Auto", (await Api.GetDeviceAsync(kiosk.Device.Id!))!.DeviceStatus);
    }

    [AvaloniaFact]
    public async Task LinkedDeviceOpensItsOwnPageAndDeleteGoesBack()
    {
        await SignedIn();
        var other = await NewDevice("TemperatureSensor");
        // The link type is related, not parent, so the two devices are not nested; the page lists
        // the link under DeviceLinks.
        var device = await NewDevice("SmartLock", links: [new { linkType = "related", linkedDeviceId = other.Id }]);
        // Both devices are passed in so that the link's target can be looked up.
        var page = Detail(device, [device, other]);
        // Navigating to the page first puts it on the stack, so deleting the linked page can
        // return to it.
        NavigationService.Instance.NavigateTo(page);

        Assert.True(page.HasLinks);
        page.OpenLinkedDeviceCommand.Execute(Assert.Single(page.DeviceLinks));
        var linked = Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage);
        Assert.Equal(other.Id, linked.Device.Id);

        // ConfirmDeleteCommand only raises the prompt; DeleteDeviceCommand deletes and then
        // navigates back.
        linked.ConfirmDeleteCommand.Execute(null);
        Assert.True(linked.IsConfirmingDelete);
        await linked.DeleteDeviceCommand.ExecuteAsync(null);
        Assert.Same(page, NavigationService.Instance.CurrentPage);
        Assert.Null(await Api.GetDeviceAsync(other.Id!));
    }

    [AvaloniaFact]
    public async Task ServiceHistoryIsReadAndAppended()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var page = Detail(device);
        Assert.True(page.SupportsHistory);
        // History loads in the background; HasNoHistory turns true once an empty list has arrived.
        await Until(() => page.HasNoHistory, "the empty history");

        page.StartLoggingServiceCommand.Execute(null);
        page.NewHistoryDescription = "Replaced the battery";
        // Parts are a comma list: blank entries and surrounding spaces are dropped, so "battery, ,
        // seal " is stored as two parts and shown as "battery, seal".
        page.NewHistoryParts = "battery, , seal ";
        await page.SaveServiceLogCommand.ExecuteAsync(null);
        Assert.False(page.IsLoggingService);
        Assert.Equal("Service record saved.", page.HistoryStatusMessage);

        // A fresh page proves the record was stored on the server, not just kept in memory.
        var reopened = Detail(device);
        await Until(() => reopened.HistoryEntries.Count == 1, "the stored record");
        var entry = reopened.HistoryEntries[0];
        Assert.Equal("Replaced the battery", entry.Description);
        Assert.Contains("battery, seal", entry.PartsText);
    }

    [AvaloniaFact]
    public async Task PassportUrlIsShownForALinkableIdOnly()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var page = Detail(device);
        Assert.True(page.HasDppPassport);
        // The passport address is a fixed prefix followed by the device id.
        Assert.Equal("https://dpp.api.example/dpp/" + device.Id, page.DppUrl);
        // The headless test app has no window, so the clipboard reports itself missing.
        await page.CopyDppUrlCommand.ExecuteAsync(null);
        // The clipboard failure is reported through NfcStatusMessage rather than thrown.
        Assert.Equal("Clipboard not available", page.NfcStatusMessage);

        // An id containing spaces counts as unlinkable: it gets no passport and no service
        // history.
        var unlinkable = Detail(device with { Id = "id with spaces" });
        Assert.False(unlinkable.HasDppPassport);
        Assert.False(unlinkable.SupportsHistory);
    }

    [AvaloniaFact]
    public async Task SafeSectionManagesUsersFingerprintsFirmwareSensorWifiAndSettings()
    {
        await SignedIn();
        var safe = await NewDevice("EverydaySafe");
        // Firmware with a pending update is stored before the page is built, so the page reads it
        // on load.
        await Api.SaveFirmwareAsync(new SafeFirmware { SafeId = safe.Id!, CurrentVersion = "1.0.0", AvailableVersion = "1.1.0", UpdateAvailable = true });
        var page = Detail(safe);
        Assert.True(page.IsSafe);
        // The safe's records load in the background; the wait covers loading, editable settings
        // and the pending firmware.
        await Until(() => !page.IsSafeLoading && page.IsSafeSettingsEditable && page.FirmwareUpdateAvailable, "the safe's records");

        page.NewUserName = "Kari Test";
        page.NewUserRole = "OPERATOR";
        await page.AddSafeUserCommand.ExecuteAsync(null);
        var user = Assert.Single(page.SafeUsers);
        Assert.Equal(("Kari Test", "OPERATOR"), (user.FullName, user.Role));
        // Each change is checked both in the page's list and on the server.
        Assert.Single(await Api.GetSafeUsersAsync(safe.Id!));
        await page.RemoveSafeUserCommand.ExecuteAsync(user);
        Assert.Empty(page.SafeUsers);
        Assert.Empty(await Api.GetSafeUsersAsync(safe.Id!));

        page.NewFingerprintName = "Right thumb";
        await page.EnrollFingerprintCommand.ExecuteAsync(null);
        Assert.Equal("Right thumb", Assert.Single(await Api.GetFingerprintsAsync(safe.Id!)).Name);

        // Updating moves the current version to the available one and clears the update flag on
        // the server.
        await page.UpdateFirmwareCommand.ExecuteAsync(null);
        Assert.Equal("1.1.0", page.FirmwareCurrentVersion);
        Assert.False((await Api.GetFirmwareAsync(safe.Id!)).UpdateAvailable);

        page.WifiSsid = "Shop-5G";
        await page.ConnectWifiCommand.ExecuteAsync(null);
        Assert.Equal("Shop-5G", (await Api.GetWifiAsync(safe.Id!)).ConnectedSsid);

        // Sensitivity, two-factor and PIN all save through AutoSave in one flush.
        page.VibrationSensitivity = 80;
        page.TwoFactorEnabled = true;
        page.SafePin = "2468";
        await page.AutoSave.FlushAsync();
        Assert.Equal(80, (await Api.GetVibrationAsync(safe.Id!)).Sensitivity);
        var settings = await Api.GetSafeSettingsAsync(safe.Id!);
        Assert.Equal((true, "2468"), (settings.IsTwoFactorEnabled, settings.Pin));

        // No action above left a status error, and the fingerprint and Wi-Fi actions appear in the
        // activity list.
        Assert.Null(page.SafeStatusMessage);
        Assert.Contains(page.SafeActivities, a => a.Description.Contains("Right thumb"));
        Assert.Contains(page.SafeActivities, a => a.Description.Contains("Shop-5G"));
    }

    // ---- Signage screen ----

    [AvaloniaFact]
    public async Task SignageScreenSavesItsSettingsAndQueuesOnlyAdvertisedCommands()
    {
        await SignedIn();
        // The seeded device dev-sign-02 is backed by screen scr-2, which starts as Menu Board at
        // Counter in portrait.
        var board = await Opened("dev-sign-02");
        await Until(() => board.IsSignageRegistered && board.HasSignagePlaylists && !board.IsSignageLoading, "the screen and its playlists");
        Assert.True(board.IsSignageScreen);
        Assert.Equal(("Menu Board", "Counter", "portrait"), (board.SignageScreenName, board.SignageScreenLocation, board.SelectedSignageOrientation?.Value));
        // The finally puts scr-2 back to its starting values even when an assertion fails, so
        // later tests see the same screen.
        try
        {
            board.SignageScreenLocation = "Counter left";
            board.SelectedSignageOrientation = board.SignageOrientationOptions.Single(o => o.Value == "landscape");
            board.SelectedSignagePlaylist = board.SignagePlaylists.Single(p => p.Id == "pl-1");
            board.SignagePlace = "Bergen";
            // Coordinates are typed as text and stored as numbers, as the tuple check shows.
            board.SignageLatitude = "60.39";
            board.SignageLongitude = "5.32";
            await board.AutoSave.FlushAsync();
            Assert.False(board.HasUnsavedEdits);
            var row = (await Api.GetSignageScreensAsync()).Single(s => s.Id == "scr-2");
            Assert.Equal(("Counter left", "landscape", "pl-1", "Bergen", 60.39, 5.32),
                (row.Location, row.Orientation, row.PlaylistId, row.Place, row.Latitude, row.Longitude));
        }
        finally
        {
            // The keys here are snake_case, unlike the typed properties; null clears a field.
            await Api.UpdateSignageScreenAsync("scr-2", new Dictionary<string, object?>
                { ["location"] = "Counter", ["orientation"] = "portrait", ["playlist_id"] = null, ["place"] = null, ["latitude"] = null, ["longitude"] = null });
        }

        // This screen has advertised no control commands, so the controls are hidden and a command
        // is refused with a message.
        Assert.False(board.HasScreenControls);
        await board.IdentifyScreenCommand.ExecuteAsync(null);
        Assert.Contains("hasn't advertised the 'identify' command", board.SignageErrorMessage);

        var window = await Opened("dev-sign-01");
        await Until(() => window.IsSignageRegistered, "the window screen");
        Assert.True(window.HasScreenControls);
        // dev-sign-01 shows controls; each of the five commands must leave a status message and no
        // error.
        foreach (var command in new[] { window.IdentifyScreenCommand, window.RefreshScreenCommand, window.ReloadScreenConfigCommand, window.ClearScreenCacheCommand, window.RebootScreenCommand })
        {
            await command.ExecuteAsync(null);
            Assert.Null(window.SignageErrorMessage);
            Assert.NotNull(window.SignageStatusMessage);
        }
    }

    // ---- Concierge ----

    static async Task<DeviceDetailViewModel> Concierge()
    {
        // Opens the seeded concierge kiosk and waits for its pages, at least two UI templates and
        // at least two logos; tests use index 0 of these lists as the reset choice.
        var page = await Opened("dev-con-01");
        Assert.True(page.IsConciergeKiosk);
        await Until(() => !page.IsConciergeLoading && page.Pages.Count > 0 && page.UiTemplates.Count > 1 && page.Logos.Count > 1, "the concierge content");
        return page;
    }

    [AvaloniaFact]
    public async Task ConciergeLayoutIsCreatedPublishedAssignedRunEditedAndDeleted()
    {
        await SignedIn();
        var page = await Concierge();
        var title = "Test layout " + Guid.NewGuid().ToString("N")[..6];

        // NewLayoutCommand navigates to an editor; creating returns to this same page with the new
        // layout selected as a draft.
        page.NewLayoutCommand.Execute(null);
        var editor = Assert.IsType<LayoutEditorViewModel>(NavigationService.Instance.CurrentPage);
        editor.TitleNb = title;
        editor.AddTileCommand.Execute(null);
        editor.Tiles[0].LabelNb = "INFO";
        // A tile must open a page, as the validation test shows, so the first concierge page is
        // assigned.
        editor.Tiles[0].SelectedPage = page.Pages[0];
        await editor.CreateCommand.ExecuteAsync(null);
        Assert.Null(editor.ErrorMessage);
        Assert.Same(page, NavigationService.Instance.CurrentPage);
        Assert.Equal(title, page.SelectedLayout?.DisplayTitle);
        Assert.True(page.SelectedLayoutIsDraft);
        var id = page.SelectedLayout!.Id!;

        // Publishing is a request followed by a confirm; the request only records which layout and
        // action are pending.
        page.RequestPublishLayoutCommand.Execute(page.SelectedLayout);
        await page.ConfirmLayoutActionCommand.ExecuteAsync(null);
        Assert.Null(page.ConciergeErrorMessage);
        Assert.True(page.SelectedLayout!.IsPublished);

        // Zone and store assignment are separate actions, and each is stored in its own list,
        // ZoneIds and StoreIds.
        page.RequestAssignLayoutToZoneCommand.Execute(page.SelectedLayout);
        page.SelectedAssignZone = page.AssignZoneOptions.Single(o => o.Zone.Id == "zone-oslo-entrance");
        Assert.Equal("Assign", page.AssignActionLabel);
        await page.ConfirmAssignLayoutCommand.ExecuteAsync(null);
        page.RequestAssignLayoutToStoreCommand.Execute(page.SelectedLayout);
        page.SelectedAssignStore = page.AssignStoreOptions.Single(s => s.Id == "store-bergen");
        await page.ConfirmAssignLayoutCommand.ExecuteAsync(null);
        var stored = (await Api.GetConciergeLayoutsAsync()).Single(l => l.Id == id);
        Assert.Equal(["zone-oslo-entrance"], stored.ZoneIds!);
        Assert.Equal(["store-bergen"], stored.StoreIds!);

        Assert.True(page.CanRunSelectedLayout);
        // Running serves the layout on this kiosk and stores the device id on the layout.
        await page.RequestRunLayoutOnThisDeviceCommand.ExecuteAsync(page.SelectedLayout);
        Assert.Equal(id, page.ServedLayout?.Id);
        Assert.Equal("dev-con-01", (await Api.GetConciergeLayoutsAsync()).Single(l => l.Id == id).DeviceId);

        page.EditLayoutCommand.Execute(page.SelectedLayout);
        var edit = Assert.IsType<LayoutEditorViewModel>(NavigationService.Instance.CurrentPage);
        Assert.Equal(("INFO", page.Pages[0].Id), (edit.Tiles[0].LabelNb, edit.Tiles[0].SelectedPage?.Id));
        // The editor is shown in a window so its view bindings are live while the grid change is
        // published; RunJobs flushes pending UI work first.
        var view = new Window { Content = new LayoutEditorView { DataContext = edit } };
        view.Show();
        Dispatcher.UIThread.RunJobs();
        edit.GridRows = 2;
        await edit.PublishCommand.ExecuteAsync(null);
        Assert.Equal(2, (await Api.GetConciergeLayoutsAsync()).Single(l => l.Id == id).Grid.Rows);
        // The page reloads its pages after the publish; the tiles' page picks on screen stay as they were.
        Assert.False(edit.AutoSave.HasUnsavedEdits);
        // The window is closed after the checks so it does not linger into later tests.
        view.Close();

        // Deleting is also a request followed by a confirm, and it removes the layout both from
        // the page and from the server.
        page.RequestDeleteLayoutCommand.Execute(page.ConciergeLayouts.Single(l => l.Id == id));
        await page.ConfirmLayoutActionCommand.ExecuteAsync(null);
        Assert.Null(page.ConciergeErrorMessage);
        Assert.DoesNotContain(page.ConciergeLayouts, l => l.Id == id);
        Assert.DoesNotContain(await Api.GetConciergeLayoutsAsync(), l => l.Id == id);
    }

    [AvaloniaFact]
    public async Task ConciergePageIsCreatedEditedPublishedAndDeleted()
    {
        await SignedIn();
        var page = await Concierge();
        var title = "Hjelp " + Guid.NewGuid().ToString("N")[..6];

        // The argument picks the page kind; "markdown" gives an editor with a MarkdownBody.
        page.CreatePageCommand.Execute("markdown");
        var editor = Assert.IsType<PageEditorViewModel>(NavigationService.Instance.CurrentPage);
        editor.TitleNb = title;
        editor.MarkdownBody = "Ring 123";
        await editor.CreateCommand.ExecuteAsync(null);
        Assert.Null(editor.ErrorMessage);
        var created = Assert.Single(page.Pages, p => p.DisplayTitle == title);
        // A newly created page starts unpublished.
        Assert.False(created.IsPublished);

        await page.EditPageCommand.ExecuteAsync(created);
        var edit = Assert.IsType<PageEditorViewModel>(NavigationService.Instance.CurrentPage);
        Assert.Equal("Ring 123", edit.MarkdownBody);
        edit.MarkdownBody = "Ring 456";
        await edit.AutoSave.FlushAsync();
        NavigationService.Instance.GoBack();
        // The body is checked in the server's working copy, whose Body is raw JSON, hence
        // GetRawText and Contains.
        Assert.Contains("Ring 456", (await Api.GetConciergePageAsync(created.Id!)).Working?.Body?.GetRawText());

        page.RequestPublishPageCommand.Execute(created);
        await page.ConfirmPageActionCommand.ExecuteAsync(null);
        Assert.True(page.Pages.Single(p => p.Id == created.Id).IsPublished);

        page.RequestDeletePageCommand.Execute(page.Pages.Single(p => p.Id == created.Id));
        await page.ConfirmPageActionCommand.ExecuteAsync(null);
        Assert.Null(page.ConciergeErrorMessage);
        Assert.DoesNotContain(await Api.GetConciergePagesAsync(), p => p.Id == created.Id);
    }

    [AvaloniaFact]
    public async Task ConciergeUiTemplateLogoAndColourAreAppliedAndPreviewed()
    {
        await SignedIn();
        var page = await Concierge();

        page.SelectedUiTemplate = page.UiTemplates.Single(t => t.Id == "ui-night");
        await page.AutoSave.FlushAsync();
        // Picking a UI template saves through AutoSave, and the server then marks it applied.
        Assert.True((await Api.GetConciergeUiTemplatesAsync()).Single(t => t.Id == "ui-night").IsApplied);

        page.SeedColor = "#1E6FD9";
        // The swatches appear after a delay, so the test polls for all six; the first is the seed
        // colour itself.
        await Until(() => page.DesignPreviewSwatches.Count == 6, "the colour preview");
        Assert.Equal("#1E6FD9", page.DesignPreviewSwatches[0].Hex);
        page.SelectedLogo = page.Logos.Single(l => l.Id == "logo-nordic");
        Assert.NotNull(page.SelectedLogoPreview);
        await page.AutoSave.FlushAsync();
        // One choice for the three kiosk products.
        foreach (var design in new[] { await Api.GetConciergeDesignAsync("dev-con-01"), await Api.GetSignageDesignAsync("dev-con-01"), await Api.GetVisitationDesignAsync("dev-con-01") })
            Assert.Equal(("logo-nordic", "#1E6FD9"), (design?.LogoId, design?.SeedColor?.ToUpperInvariant()));

        // Index 0 of templates and logos is the no-choice entry: after picking them and clearing
        // the seed, no template is applied and the logo id is empty.
        page.SelectedUiTemplate = page.UiTemplates[0];
        page.SelectedLogo = page.Logos[0];
        page.SeedColor = null;
        await page.AutoSave.FlushAsync();
        Assert.DoesNotContain(await Api.GetConciergeUiTemplatesAsync(), t => t.IsApplied);
        Assert.True(string.IsNullOrEmpty((await Api.GetConciergeDesignAsync("dev-con-01"))?.LogoId));
    }

    [AvaloniaFact]
    public async Task ALogoPickedInTheBoxStaysWhenThePageIsLeft()
    {
        await SignedIn();
        // The main window is shown so that the concierge tab, its design controls and the logo box
        // exist as visuals.
        var shell = new MainWindow { DataContext = global::App.App.MainVm };
        shell.Show();
        var page = await Concierge();
        Dispatcher.UIThread.RunJobs();
        // Header is an object, so it is compared with the plain string to find the tab.
        shell.GetVisualDescendants().OfType<TabItem>().Single(t => "Concierge".Equals(t.Header)).IsSelected = true;
        Dispatcher.UIThread.RunJobs();
        // The first TextBox inside the design controls receives focus; typing Coastal leaves a
        // single item in its open drop-down.
        shell.GetVisualDescendants().OfType<DeviceDesignControls>().Single().GetVisualDescendants().OfType<TextBox>().First().Focus();
        shell.KeyTextInput("Coastal");
        Dispatcher.UIThread.RunJobs();
        // Picked with the mouse, as the user picks it, so the box's list holds the pick.
        var item = shell.GetVisualDescendants().OfType<Popup>().Single(p => p.IsOpen).Child!.GetVisualDescendants().OfType<ListBoxItem>().Single();
        var root = TopLevel.GetTopLevel(item)!;
        // The click point lies 4 px inside the item, translated to window coordinates, where the
        // mouse down and up land.
        var at = item.TranslatePoint(new Point(4, 4), root)!.Value;
        root.MouseDown(at, MouseButton.Left);
        root.MouseUp(at, MouseButton.Left);
        Assert.Equal("logo-coastal", page.SelectedLogo?.Id);

        NavigationService.Instance.GoBack();
        // Going back must not clear the picked logo.
        Assert.Equal("logo-coastal", page.SelectedLogo?.Id);
        shell.Close();
        // Puts the first logo back and flushes, so later tests start from the same design.
        page.SelectedLogo = page.Logos[0];
        await page.AutoSave.FlushAsync();
    }

    [AvaloniaFact]
    public async Task ContentPackReplacesTheAuthoredLayoutsAndPages()
    {
        await SignedIn();
        var page = await Concierge();

        // The confirm text names the pack before anything is replaced.
        page.SelectedContentTemplate = page.ContentTemplates.Single(t => t.Id == "pack-hotel");
        page.RequestApplyContentPackCommand.Execute(null);
        Assert.Contains("Hotel lobby", page.ContentPackConfirmText);
        await page.ConfirmApplyContentPackCommand.ExecuteAsync(null);

        Assert.Null(page.ConciergeErrorMessage);
        Assert.Null(page.ContentPackConfirmText);
        // Order() makes the check independent of list order; only the pack's two pages remain.
        Assert.Equal(["Frokost", "Veibeskrivelse"], page.Pages.Select(p => p.DisplayTitle).Order());
        var lobby = Assert.Single(page.ConciergeLayouts);
        Assert.True(lobby.IsPublished);
        // The pack's single layout is published and served at once.
        Assert.Equal(lobby.Id, page.ServedLayout?.Id);
    }

    // ---- Visitation ----

    [AvaloniaFact]
    public async Task VisitorPolicyIsEditedAndSavedAsYouType()
    {
        await SignedIn();
        var terminal = await Opened("dev-vis-01");
        Assert.True(terminal.IsVisitationTerminal);
        // The visitation section loads only when asked, so EnsureVisitationLoaded starts it.
        terminal.EnsureVisitationLoaded();
        await Until(() => terminal.HasVisitationPolicy && !terminal.IsVisitationLoading, "the stored policy");
        // The first stored policy is kept so the finally can write it back.
        var original = (await Api.GetVisitationPoliciesAsync())[0].PolicyMarkdown;

        terminal.EditVisitationPolicyCommand.Execute(null);
        var editor = Assert.IsType<PolicyEditorViewModel>(NavigationService.Instance.CurrentPage);
        Assert.Equal(original, editor.PolicyMarkdown);
        try
        {
            editor.PolicyMarkdown = original + "\n- No photos.";
            // The policy saves as it is typed, through AutoSave; the flush makes the check see it.
            await editor.AutoSave.FlushAsync();
            Assert.EndsWith("- No photos.", (await Api.GetVisitationPoliciesAsync())[0].PolicyMarkdown);
        }
        finally { await Api.SaveVisitationPolicyAsync(original); }
    }

    // ---- Signage Manager ----

    [AvaloniaFact]
    public async Task SignageManagerCreatesAPageAndAFlowThenPublishesIt()
    {
        await SignedIn();
        var screen = await Opened("dev-sign-01");
        await screen.OpenSignageManagerCommand.ExecuteAsync(null);
        var manager = Assert.IsType<SignageManagerViewModel>(NavigationService.Instance.CurrentPage);
        Assert.NotEmpty(manager.Templates);
        Assert.Contains(manager.Screens, r => r.Id == "scr-1");

        manager.NewPageName = "Lunsj " + Guid.NewGuid().ToString("N")[..6];
        manager.SelectedTemplate = manager.Templates.First(t => t.Key == "welcome");
        await manager.CreatePageCommand.ExecuteAsync(null);
        Assert.True(manager.IsPageOpen);
        var pageId = manager.SelectedPage!.Id!;
        // A template's fields are listed by key; editing one saves into the page's Defaults.
        manager.PageFields.Single(f => f.Key == "heading").Value = "Lunsj 11–13";
        await manager.AutoSave.FlushAsync();
        Assert.Equal("Lunsj 11–13", (await Api.GetSignagePageAsync(pageId))!.Defaults!["heading"]);

        manager.NewFlowName = "Flow " + Guid.NewGuid().ToString("N")[..6];
        await manager.CreateFlowCommand.ExecuteAsync(null);
        // Adds the open page to the new flow; publishing then stores the status "published" with
        // that one item.
        manager.AddPageToFlowCommand.Execute(null);
        await manager.PublishFlowCommand.ExecuteAsync(null);
        Assert.Null(manager.ErrorMessage);
        var flow = (await Api.GetSignagePlaylistsAsync()).Single(p => p.Id == manager.SelectedFlow!.Id);
        Assert.Equal("published", flow.Status);
        Assert.Equal(pageId, Assert.Single(flow.Items!).PageId);
    }

    [AvaloniaFact]
    public async Task DesignerSavesThePageOntoTheScreensFlow()
    {
        await SignedIn();
        var screen = await Opened("dev-sign-01");
        await Until(() => screen.IsSignageRegistered, "the screen");
        screen.OpenSignagePageDesignerCommand.Execute(null);
        var designer = Assert.IsType<SignageDesignerViewModel>(NavigationService.Instance.CurrentPage);
        designer.PageName = "Designed " + Guid.NewGuid().ToString("N")[..6];
        await designer.SaveCommand.ExecuteAsync(null);
        // Without a ScriptRunner the canvas export cannot be read, so the save fails with a
        // message and stays on the designer.
        Assert.StartsWith("The designer is not available", designer.ErrorMessage);

        // The canvas is the web part; its export is what the designer stores.
        designer.ScriptRunner = _ => Task.FromResult<string?>("""{"html":"<h1>{{title}}</h1>","defaults":{"title":"Hei"}}""");
        await designer.SaveCommand.ExecuteAsync(null);
        // A successful save returns to the screen page and posts the message there.
        Assert.Same(screen, NavigationService.Instance.CurrentPage);
        Assert.Equal($"\"{designer.PageName}\" was added to this screen's flow. Live within a minute.", screen.SignageStatusMessage);

        var page = Assert.Single(await Api.GetSignagePagesAsync(), p => p.Name == designer.PageName);
        var slide = Assert.Single((await Api.GetSignagePlaylistsAsync()).Single(p => p.Id == "pl-1").Items!, i => i.PageId == page.Id);
        // Removes the slide from pl-1 so the shared flow keeps its earlier slides.
        await Api.RemoveSlideFromSignagePlaylistAsync("pl-1", slide.Id!);
    }

    // ---- NFC scan overlay ----

    sealed class TagReader(string? message) : INfcService
    {
        /// <summary>
        /// Reports NFC as supported and turned on, so the overlay goes straight to scanning.
        /// </summary>
        public bool IsSupported => true;
        public bool IsEnabled => true;
        /// <summary>
        /// Add and remove do nothing, so no tag ever arrives by event; only ScanAsync delivers one.
        /// </summary>
        public event EventHandler<NfcTag>? TagDiscovered { add { } remove { } }
        /// <summary>
        /// A null message means no tag is found; otherwise the tag carries the message, with fixed
        /// values in its other fields.
        /// </summary>
        public Task<NfcTag?> ScanAsync(CancellationToken ct = default) =>
            Task.FromResult<NfcTag?>(message is null ? null : new NfcTag("04A1B2", message, false, 144));
        /// <summary>
        /// Writes and clears report failure; the scan tests never write.
        /// </summary>
        public Task<bool> WriteTextAsync(string text, CancellationToken ct = default) => Task.FromResult(false);
        public Task<bool> WriteUriAsync(string uri, string? protectOrganizationId, CancellationToken ct = default) => Task.FromResult(false);
        public Task<bool> ClearTagAsync(string? organizationId = null, CancellationToken ct = default) => Task.FromResult(false);
        public void StopScan() { }
    }

    static async Task<NfcScanViewModel> Scan(string? message)
    {
        // The locator is global, so the finally always puts NullNfcService back, even when the
        // scan throws.
        DeviceServiceLocator.Register(nfc: new TagReader(message));
        try
        {
            // The overlay is created and scanned while this reader is registered.
            var overlay = new NfcScanViewModel();
            await overlay.ScanCommand.ExecuteAsync(null);
            return overlay;
        }
        finally { DeviceServiceLocator.Register(nfc: new NullNfcService()); }
    }

    [AvaloniaFact]
    public async Task ScannedPassportOrVirtualTagOpensTheDevice()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var overlay = await Scan("https://dpp.api.example/dpp/" + device.Id);
        // A passport address naming a known device closes the overlay and opens that device.
        Assert.False(overlay.IsOpen);
        Assert.Equal(device.Id, Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage).Device.Id);

        // This virtual tag id resolves on the server to the seeded device dev-lock-01.
        await Scan("https://dpp.api.example/dpp/VD-4F2A91C0DE");
        Assert.Equal("dev-lock-01", Assert.IsType<DeviceDetailViewModel>(NavigationService.Instance.CurrentPage).Device.Id);

        // Other virtual tags give a blank or blocked result, and the overlay stays open with a
        // title saying so.
        var blank = await Scan("https://dpp.api.example/dpp/VD-9B7E33A1F0");
        Assert.Equal(("Blank tag", true), (blank.Title, blank.IsOpen));
        Assert.Equal("Tag is blocked", (await Scan("https://dpp.api.example/dpp/VD-1C0FFEE042")).Title);
        // Text that is not a passport address is unrecognized; a scan with no tag offers a retry.
        Assert.Equal("Unrecognized tag", (await Scan("hello")).Title);
        Assert.Equal("No tag detected", (await Scan(null)).Title);
        Assert.True((await Scan(null)).CanRetry);

        // Created after Scan has put NullNfcService back, so NFC reports itself unavailable.
        var none = new NfcScanViewModel();
        await none.ScanCommand.ExecuteAsync(null);
        Assert.Equal(("NFC unavailable", "NFC is not available on this device."), (none.Title, none.StatusMessage));
    }

    // ---- Rules and error paths ----

    [AvaloniaFact]
    public async Task AChildWhoseParentIsFilteredOutStaysInTheListAsARoot()
    {
        await SignedIn();
        // The parent is in Bergen and the child in Oslo; with no store filter the child nests
        // under its parent.
        var parent = await NewDevice("SmartLock", "store-bergen", "zone-bergen-entrance");
        var child = await NewDevice("TemperatureSensor", links: [new { linkType = "parent", linkedDeviceId = parent.Id }]);
        var manager = await LoadedManager();
        Assert.DoesNotContain(manager.FilteredDeviceNodes, n => n.Device.Id == child.Id);

        // Filtering to Oslo hides the parent, so the child is listed as a root instead of
        // vanishing.
        manager.SelectedStore = manager.Stores.Single(s => s.Id == "store-oslo");
        Assert.Contains(manager.FilteredDeviceNodes, n => n.Device.Id == child.Id);
        // Switching to tab 1 drops the child from the list again.
        manager.SelectedTab = 1;
        Assert.DoesNotContain(manager.FilteredDeviceNodes, n => n.Device.Id == child.Id);
    }

    [AvaloniaFact]
    public async Task IncompleteInputIsRefusedBeforeAnythingIsSent()
    {
        await SignedIn();
        var form = new DeviceEditViewModel();
        await form.LoadAsync();
        form.DeviceName = "No type " + Guid.NewGuid().ToString("N")[..6];
        // With a name but no device type, create is refused with an error and nothing reaches the
        // server.
        await form.CreateCommand.ExecuteAsync(null);
        Assert.StartsWith("Pick a device type", form.ErrorMessage);
        Assert.DoesNotContain(await Api.GetDevicesAsync(), d => d.DeviceName == form.DeviceName);

        var device = await NewDevice("SmartLock");
        var page = Detail(device);
        page.StartLoggingServiceCommand.Execute(null);
        // A description of only spaces counts as empty: the form stays open with a prompt, and no
        // history record is written.
        page.NewHistoryDescription = "  ";
        await page.SaveServiceLogCommand.ExecuteAsync(null);
        Assert.True(page.IsLoggingService);
        Assert.StartsWith("Choose what was done", page.HistoryStatusMessage);
        Assert.Empty((await Api.GetDeviceHistoryAsync(device.Id!))!);

        // Built directly with null; one column by one row gives a single cell.
        var layout = new LayoutEditorViewModel(null) { TitleNb = "Overfull", GridCols = 1, GridRows = 1 };
        layout.AddTileCommand.Execute(null);
        layout.AddTileCommand.Execute(null);
        await layout.CreateCommand.ExecuteAsync(null);
        // The message gives the tile count, the grid and its cells: 2 tiles, 1 × 1, so 1 cell.
        Assert.Equal("2 tiles do not fit a 1 × 1 grid (1 cells).", layout.ErrorMessage);
        // Two columns give two cells; the second tile moves to position 1 and both tiles get
        // labels, which leaves the missing page as the next error.
        layout.GridCols = 2;
        layout.Tiles[1].Position = 1;
        layout.Tiles[0].LabelNb = layout.Tiles[1].LabelNb = "A";
        await layout.CreateCommand.ExecuteAsync(null);
        Assert.Equal("Tile 'A': choose the page the tile opens.", layout.ErrorMessage);
        // IsNew stays true, since nothing was created.
        Assert.True(layout.IsNew);
    }

    [AvaloniaFact]
    public async Task ServerRefusalsAreShownAndTheActionStaysOpen()
    {
        await SignedIn();
        var device = await NewDevice("SmartLock");
        var manager = await LoadedManager();
        var page = Detail(device);
        // The device is deleted after the manager and the page were loaded, so their records are
        // stale.
        await Api.DeleteDeviceAsync(device.Id!);

        manager.AskDeleteDeviceCommand.Execute(Flatten(manager.FilteredDeviceNodes).First(n => n.Device.Id == device.Id));
        // The 404 keeps the confirmation open and shows the error.
        await manager.ConfirmDeleteDeviceCommand.ExecuteAsync(null);
        Assert.True(manager.IsConfirmingDeleteDevice);
        Assert.Equal("The server no longer has that device (404).", manager.DeleteDeviceError);

        // Forcing Error on the missing device fails, and the page keeps its Online status.
        await page.ForceErrorCommand.ExecuteAsync(null);
        Assert.StartsWith("Failed:", page.ForceStateError);
        Assert.True(page.IsDeviceOnline);

        var concierge = await Concierge();
        // Picks a page that a tile of a published layout opens; the server refuses to delete it.
        var used = concierge.Pages.First(p => concierge.ConciergeLayouts.Any(l => l.IsPublished && l.Tiles.Any(t => t.PageId == p.Id)));
        concierge.RequestDeletePageCommand.Execute(used);
        await concierge.ConfirmPageActionCommand.ExecuteAsync(null);
        Assert.NotNull(concierge.ConciergeErrorMessage);
        // The refused page stays pending, and the page is still on the server.
        Assert.Same(used, concierge.PendingPage);
        Assert.Contains(await Api.GetConciergePagesAsync(), p => p.Id == used.Id);
    }

    /// <summary>
    /// Web defaults give camelCase names; the out parameter lets callers declare the element
    /// inline.
    /// </summary>
    static void Json(out JsonElement element, DeviceRecord device) =>
        element = JsonSerializer.SerializeToElement(device, new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
