/*
 * Headless Avalonia xUnit tests that drive the app's view models against the backend reached
 * through ApiService, asserting both what the pages show and what the backend then stores. Each
 * test first awaits Ready, which signs in, empties the ApiService cache and waits until the
 * shell's own sign-in has filled the drawer. Pages are opened through the shared
 * NavigationService, and Nav.CurrentPage is read back to find the page a command pushed. Helpers
 * create visitors, open their detail page, load the shell's dashboard or call the API directly
 * with the user's token. Global state a test changes is put back in finally blocks so later tests
 * start from the same data.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using App.Helpers;
using App.Localization;
using App.Models;
using App.Services;
using App.Services.DeviceServices;
using App.ViewModels;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using static App.Tests.Backend;

namespace App.Tests;

/// <summary>Visitors, dashboard and drawer, my profile, users and shifts, store mode, persons, employee and debug log.</summary>
public class PeopleTests
{
    /// <summary>
    /// The shared navigation singleton. Tests read Nav.CurrentPage right after a command to get the
    /// page it pushed, before any later navigation replaces it.
    /// </summary>
    static readonly NavigationService Nav = NavigationService.Instance;

    /// <summary>
    /// Creates a visitor dated today with the given last name and status (pre_registered unless
    /// told otherwise), then finds it again by last name, because the create call's result is not
    /// used. Single throws when no visitor or several share that last name, so callers pass names
    /// built with Tag(). PushOf for "created" and the new id is awaited before returning, so the
    /// record's notification is settled before a page opens on it.
    /// </summary>
    static async Task<VisitorProfile> NewVisitor(string last, string status = "pre_registered")
    {
        await ApiService.Instance.CreateVisitorAsync(new VisitorProfile
        {
            VisitorFirstName = "Tove", VisitorLastName = last, VisitDate = DateTime.Today.ToString("yyyy-MM-dd"),
            Purpose = "Audit", Status = status, StoreId = "store-oslo",
        });
        // The lookup goes through the full visitor list. The Id read here is what later update,
        // detail and delete calls use.
        var visitor = (await ApiService.Instance.GetVisitorsAsync()).Single(v => v.VisitorLastName == last);
        await PushOf("created", visitor.Id);
        return visitor;
    }

    /// <summary>
    /// Opens a fresh visitor list as the root page, loads it and switches to tab 2, which in these
    /// tests lists a visitor whether pre-registered or checked in. It then selects the row with the
    /// given last name. The returned detail page is whatever the select command pushed, and the
    /// type assertion fails the test if it pushed anything else.
    /// </summary>
    static async Task<VisitorDetailViewModel> OpenVisitor(string last)
    {
        var manager = new VisitorManagerViewModel();
        Nav.NavigateToRoot(manager);
        await manager.LoadAsync();
        manager.SelectedTab = 2;
        // Single throws if the list lacks the row, which happens when the visitor was created
        // without its push being awaited first.
        await manager.SelectVisitorCommand.ExecuteAsync(manager.FilteredVisitors.Single(v => v.VisitorLastName == last));
        return Assert.IsType<VisitorDetailViewModel>(Nav.CurrentPage);
    }

    /// <summary>Calls the stand-in as the signed-in user, for setup the pages themselves never do.</summary>
    static async Task<JsonElement> Raw(HttpMethod method, string path, object? body = null)
    {
        // A new client is built for each call, so the request skips ApiService and its cache and
        // only goes to the same base address. The using declarations dispose it once the response
        // body has been read.
        using var http = new HttpClient { BaseAddress = BackendRedirectHandler.BaseUrl };
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        // The token comes from the silent acquisition, so this call runs as whoever Ready signed
        // in, without any prompt.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AuthService.Instance.AcquireTokenSilentAsync());
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Any non-success status fails the test. The message carries the method, the path and the
        // response body, so a refused setup step shows why it failed.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {text}");
        // An empty body, as from a delete, is parsed as JSON null and yields an element of kind
        // Null instead of throwing. Clone gives an element that does not depend on the parsed
        // document.
        return JsonDocument.Parse(string.IsNullOrEmpty(text) ? "null" : text).RootElement.Clone();
    }

    /// <summary>Signed in, and the shell's own start-up sign-in settled, so it navigates no more under a test.</summary>
    static async Task<B2CUserInfo> Ready()
    {
        // Sign-in happens before the cache is cleared, so the fresh reads that follow are made for
        // this user.
        var user = await Backend.SignedIn();
        // Work a finished test left in flight never completes (the headless dispatcher drops it), so
        // reads it started must not be shared with this one.
        ApiService.Instance.ClearCache();
        var main = global::App.App.MainVm!;
        // Polls up to 80 times at 25 ms, about two seconds, for the shell's start-up sign-in to
        // fill the drawer past ten entries. Only when that has not happened does the test run a
        // sign-in of its own. Either way, the Until below waits for the same condition, so no test
        // body starts while the shell is still arranging its pages.
        for (var i = 0; i < 80 && main.NavItems.Count <= 10; i++) await Task.Delay(25);
        if (main.NavItems.Count <= 10)
            await new LoginViewModel().SignInCommand.ExecuteAsync(null);
        await Until(() => main.NavItems.Count > 10, "the shell has signed in");
        return user;
    }

    static async Task<MainViewModel> Shell()
    {
        // Ready's user is discarded here. Callers that need its ids call Backend.SignedIn again.
        await Ready();
        return global::App.App.MainVm!;
    }

    /// <summary>
    /// The shell's own dashboard, loaded. The shell keeps the one it shows, so a test's copy must not be
    /// disposed under it; a second one would be reloaded by the shell after each save, and a save made during
    /// that reload is refused.
    /// </summary>
    static async Task<DashboardViewModel> ShellDashboard()
    {
        await global::App.App.MainVm!.GoToDashboardCommand.ExecuteAsync(null);
        // The type assertion both checks that the dashboard is on screen and gives back the exact
        // instance the shell holds.
        var dashboard = Assert.IsType<DashboardViewModel>(Nav.CurrentPage);
        // The reload the shell posts on arrival, for pushes missed on another page, runs first: the load below is the last.
        Dispatcher.UIThread.RunJobs();
        await dashboard.LoadAsync();
        return dashboard;
    }

    // ── Visitors ─────────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task NewVisitorWithANewCompanyIsListedOnceUnderItsCompanyAndOpens()
    {
        await Ready();
        var manager = new VisitorManagerViewModel();
        Nav.NavigateToRoot(manager);
        await manager.LoadAsync();
        // A null ErrorMessage after the load shows the list read succeeded before the create flow
        // starts.
        Assert.Null(manager.ErrorMessage);

        // The new-visitor command pushes a detail page in creating mode, not an edit page for an
        // existing record.
        await manager.NewVisitorCommand.ExecuteAsync(null);
        var create = Assert.IsType<VisitorDetailViewModel>(Nav.CurrentPage);
        Assert.True(create.IsCreating);
        // Creating with an empty form is refused with the required-names message, and the page
        // stays open so the same instance can be filled in and retried.
        await create.CreateVisitorCommand.ExecuteAsync(null);
        Assert.Equal("Visitor first and last name are required.", create.ErrorMessage);

        // Both the last name and the company carry Tag(), so the company is new to the backend and
        // the visitor row can be found with Single.
        var (last, company) = ("Lie" + Tag(), "Lie Transport " + Tag());
        create.VisitorFirstName = "Siri";
        create.VisitorLastName = last;
        create.VisitPurpose = "Delivery";
        // Switching to a new organization makes the create use the typed company name instead of a
        // picked one, so the company is made along with the visitor.
        create.ToggleNewOrganizationCommand.Execute(null);
        create.NewOrgName = company;
        create.SelectedStore = create.Stores.Single(s => s.Name == "Oslo Sentrum");
        // The create runs only after picking the store has loaded that store's zones.
        await Until(() => create.Zones.Count > 0, "the store's zones");
        await create.CreateVisitorCommand.ExecuteAsync(null);
        Assert.Null(create.ErrorMessage);
        // A successful create pops back to the very list instance that opened it, not to a new
        // page.
        Assert.Same(manager, Nav.CurrentPage);

        // The page the user comes back to, which knew the companies before this one was made.
        var fresh = manager;
        await fresh.LoadAsync();
        var row = Assert.Single(fresh.FilteredVisitors, v => v.VisitorLastName == last);
        // The reloaded row carries the new company's name, the chosen store's id and the
        // pre-registered flag, so the list's company lookup already knows a company made after the
        // page first loaded.
        Assert.Equal((company, "store-oslo", true), (row.OrganizationName, row.StoreId, row.IsPreRegistered));
        fresh.SelectedTab = 1;
        // Tab 1 leaves out the pre-registered visitor, while tab 0 below still lists it.
        Assert.DoesNotContain(fresh.FilteredVisitors, v => v.VisitorLastName == last);

        fresh.SelectedTab = 0;
        await fresh.SelectVisitorCommand.ExecuteAsync(row);
        var detail = Assert.IsType<VisitorDetailViewModel>(Nav.CurrentPage);
        Assert.Equal(("Siri", company, "Oslo Sentrum"), (detail.VisitorFirstName, detail.SelectedOrganization?.Name, detail.SelectedStore?.Name));
        // Deleting at the end removes the visitor this test made.
        await detail.DeleteCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task VisitorDetailSavesEditsKeepsDocumentsAndDeletes()
    {
        await Ready();
        var last = "Dok" + Tag();
        var visitor = await NewVisitor(last);
        var detail = await OpenVisitor(last);

        detail.VisitPurpose = "Contract signing";
        detail.HostEmail = "kari.nilsen@nordicretail.example";
        // FlushAsync makes the pending auto-save run now, so the backend read on the next line
        // already sees both edits.
        await detail.AutoSave.FlushAsync();
        var stored = await ApiService.Instance.GetVisitorDetailsAsync(visitor.Id);
        // The host e-mail the page edits is stored on the record as HostUpn.
        Assert.Equal(("Contract signing", "kari.nilsen@nordicretail.example"), (stored!.Purpose, stored.HostUpn));

        // The document is added through ApiService, and the detail page is then reopened, because
        // the page already open loaded its document list before this call.
        await ApiService.Instance.AddVisitorDocumentAsync(visitor.Id, Convert.ToBase64String("receipt"u8.ToArray()), "receipt.png");
        detail = await OpenVisitor(last);
        var doc = Assert.Single(detail.Documents);
        // Viewing a document pushes its own page, whose metadata fields auto-save independently of
        // the visitor.
        await detail.ViewDocumentCommand.ExecuteAsync(doc);
        var docPage = Assert.IsType<VisitorDocumentDetailViewModel>(Nav.CurrentPage);
        docPage.DocumentType = "receipt";
        docPage.MerchantName = "Narvesen";
        await docPage.AutoSave.FlushAsync();
        var savedDoc = await ApiService.Instance.GetVisitorDocumentAsync(visitor.Id, doc.Id);
        Assert.Equal(("receipt", "Narvesen"), (savedDoc.Metadata?.DocumentType, savedDoc.Metadata?.MerchantName));

        // Going back returns to the same detail instance, so the delete below works on the
        // document list that instance already shows.
        Nav.GoBack();
        Assert.Same(detail, Nav.CurrentPage);
        await detail.DeleteDocumentCommand.ExecuteAsync(doc);
        Assert.Empty(detail.Documents);
        // `?? []` treats a record with no Documents list as having none.
        Assert.Empty((await ApiService.Instance.GetVisitorDetailsAsync(visitor.Id))!.Documents ?? []);

        await detail.DeleteCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        Assert.DoesNotContain(await ApiService.Instance.GetVisitorsAsync(), v => v.Id == visitor.Id);
    }

    [AvaloniaFact]
    public async Task StoredVisitorPhotoIsRemovedFromTheRecord()
    {
        await Ready();
        var last = "Foto" + Tag();
        var visitor = await NewVisitor(last);
        // The photo is set through the API and its push awaited before the page opens, so the page
        // loads with a photo present.
        visitor.PhotoBase64 = Convert.ToBase64String("photo"u8.ToArray());
        await ApiService.Instance.UpdateVisitorAsync(visitor.Id, visitor);
        await PushOf("updated", visitor.Id);
        var detail = await OpenVisitor(last);
        Assert.True(detail.HasPhoto);

        // Removing the photo is a synchronous command that only changes the page. The record loses
        // its photo only when the auto-save flush below runs.
        detail.RemovePhotoCommand.Execute(null);
        await detail.AutoSave.FlushAsync();

        Assert.False(detail.HasPhoto);
        Assert.Null((await ApiService.Instance.GetVisitorDetailsAsync(visitor.Id))!.PhotoBase64);
        await detail.DeleteCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Camera double that reports support and returns the same fixed bytes for every capture,
    /// whatever the overlay flag or cancellation token.
    /// </summary>
    sealed class FakeCamera : ICameraService
    {
        public bool IsSupported => true;
        public Task<byte[]?> CapturePhotoAsync(bool showIdCardOverlay = false, CancellationToken ct = default) =>
            Task.FromResult<byte[]?>("id card"u8.ToArray());
    }

    /// <summary>
    /// Chip-reader double that always succeeds with one fixed card result. It keeps the MRZ key
    /// each read was given, so a test can check what the page passed on.
    /// </summary>
    sealed class FakeChip : INfcIdCardService
    {
        /// <summary>
        /// Null until the first read. Each later read overwrites it.
        /// </summary>
        public MrzKeyInfo? Key;
        public bool IsSupported => true;
        public Task<NfcReadOutcome> ReadIdCardAsync(MrzKeyInfo? mrzKey, bool readPhoto = true, CancellationToken ct = default)
        {
            Key = mrzKey;
            return Task.FromResult(NfcReadOutcome.Ok(new IdCardResult
                { DocumentNumber = "X1234567", FirstName = "Tova", LastName = "Lindqvist", Nationality = "NOR", DateOfBirth = "900101" }));
        }
        /// <summary>
        /// Stopping and diagnostics do nothing, since the read completes at once.
        /// </summary>
        public void StopReading() { }
        public string GetDiagnosticInfo() => "";
    }

    [AvaloniaFact]
    public async Task CheckInReadsTheIdCardWritesItAndChecksOutAfterwards()
    {
        await Ready();
        var last = "Inn" + Tag();
        var visitor = await NewVisitor(last);
        var detail = await OpenVisitor(last);

        // This machine has neither: the page says so and the chip read refuses.
        detail.CheckInCommand.Execute(null);
        var plain = Assert.IsType<VisitorCheckInViewModel>(Nav.CurrentPage);
        Assert.False(plain.CanScanIdCard);
        // On a device without NFC the scan command sets an error message instead of throwing, and
        // the test then leaves the page.
        await plain.StartNfcScanCommand.ExecuteAsync(null);
        Assert.Equal("NFC is not supported on this device.", plain.ErrorMessage);
        Nav.GoBack();

        var chip = new FakeChip();
        // Device services are registered globally, so the finally block below puts the null
        // services back even when an assertion fails. Otherwise later tests would see a working
        // camera and chip.
        DeviceServiceLocator.Register(camera: new FakeCamera(), nfcIdCard: chip);
        try
        {
            detail.CheckInCommand.Execute(null);
            var checkIn = Assert.IsType<VisitorCheckInViewModel>(Nav.CurrentPage);
            // The flow moves step by step: to ID capture, then a photo capture through the camera
            // double, then toward the NFC step.
            checkIn.ProceedToIdCaptureCommand.Execute(null);
            await checkIn.CaptureIdPhotoCommand.ExecuteAsync(null);
            Assert.True(checkIn.HasCapturedPhoto);
            checkIn.ProceedToNfcScanCommand.Execute(null);
            // With the MRZ fields still empty, asking for the NFC step leaves the page where it
            // was.
            Assert.False(checkIn.IsStepNfc);
            (checkIn.MrzDocNumber, checkIn.MrzDateOfBirth, checkIn.MrzExpiryDate) = (" X1234567 ", "900101", "300101");
            // The document number is typed with spaces around it. The key check below shows the
            // page trims it and passes date of birth and expiry unchanged.
            checkIn.ProceedToNfcScanCommand.Execute(null);
            await checkIn.StartNfcScanCommand.ExecuteAsync(null);
            Assert.Equal(new MrzKeyInfo("X1234567", "900101", "300101"), chip.Key);
            // IdCardName joins the first and last name returned by the chip.
            Assert.Equal("Tova Lindqvist", checkIn.IdCardName);
            // Confirming writes the check-in and moves the page to its done step.
            await checkIn.ConfirmAndCheckInCommand.ExecuteAsync(null);
            Assert.True(checkIn.IsStepDone);
        }
        finally
        {
            DeviceServiceLocator.Register(camera: new NullCameraService(), nfcIdCard: new NullNfcIdCardService());
        }

        var stored = await ApiService.Instance.GetVisitorDetailsAsync(visitor.Id);
        // The stored record takes the chip's data: status checked_in, the card number, and the
        // chip's first name in place of the one given at creation.
        Assert.Equal(("checked_in", "X1234567", "Tova"), (stored!.Status, stored.IdCardNumber, stored.VisitorFirstName));
        Assert.Contains(stored.Events!, e => e.Type == "check_in");

        ((VisitorCheckInViewModel)Nav.CurrentPage!).DoneCommand.Execute(null);
        Assert.Same(detail, Nav.CurrentPage);
        // After check-in the detail page offers check-out, and running it stores checked_out.
        Assert.True(detail.CanCheckOut);
        await detail.CheckOutCommand.ExecuteAsync(null);
        Assert.Equal("checked_out", (await ApiService.Instance.GetVisitorDetailsAsync(visitor.Id))!.Status);
        await ApiService.Instance.DeleteVisitorAsync(visitor.Id);
    }

    [AvaloniaFact]
    public async Task VisitorListKeepsOneRowPerRecordAsPushesArrive()
    {
        await Ready();
        var last = "Push" + Tag();
        var visitor = await NewVisitor(last);
        // The list is loaded but never navigated to. Notifications are handed to ApplyNotification
        // directly.
        var manager = new VisitorManagerViewModel();
        await manager.LoadAsync();
        manager.SelectedTab = 2;
        // The row count on tab 2 before any push, which the later checks compare against.
        var before = manager.FilteredVisitors.Count;

        // The pushed body upper-cases the id and uses snake_case fields. The count check below
        // shows the update matched the existing row despite the id's case, instead of adding a
        // second one.
        var body = JsonSerializer.SerializeToElement(new { id = visitor.Id.ToUpperInvariant(), visitor_first_name = "Tove", visitor_last_name = last, status = "checked_in", organization_id = "org-coastal" });
        // ApplyNotification returns true when it changed the list.
        Assert.True(manager.ApplyNotification(new NotificationPayload { Category = "visitors", Action = "updated", EntityId = visitor.Id, Response = body }));
        Assert.Equal(before, manager.FilteredVisitors.Count);
        manager.SelectedTab = 1;
        // The pushed record shows its company as a load does.
        Assert.Equal("Coastal Storage AB", Assert.Single(manager.FilteredVisitors, v => v.VisitorLastName == last).OrganizationName);

        var noId = JsonSerializer.SerializeToElement(new { visitor_last_name = "Nobody" });
        // A body with no id is rejected, and so is a delete for an id the list does not hold. Both
        // return false and leave the rows as they were.
        Assert.False(manager.ApplyNotification(new NotificationPayload { Category = "visitors", Action = "updated", Response = noId }));
        Assert.False(manager.ApplyNotification(new NotificationPayload { Category = "visitors", Action = "deleted", EntityId = "vis-none" }));
        // The action "Deleted" in a different case is still applied, so action names are matched
        // without regard to case.
        Assert.True(manager.ApplyNotification(new NotificationPayload { Category = "visitors", Action = "Deleted", EntityId = visitor.Id }));
        manager.SelectedTab = 2;
        // Tab 2 now holds one row fewer than before the pushes.
        Assert.Equal(before - 1, manager.FilteredVisitors.Count);
        await ApiService.Instance.DeleteVisitorAsync(visitor.Id);
    }

    // ── Dashboard, drawer ─────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task DashboardShowsLiveCountsWidgetsAndTheModulePickerAddsAndRemovesTiles()
    {
        // The user is kept for its organization and user ids, which the push connection and the
        // stored module reads need.
        var user = await Ready();
        var dashboard = await ShellDashboard();
        Assert.Null(dashboard.DashboardErrorMessage);
        // The greeting includes the signed-in user's first name.
        Assert.Contains("Anna", dashboard.Greeting);
        var checkedIn = (await ApiService.Instance.GetVisitorsAsync()).Count(v => v.IsCheckedIn);
        // The visitor tile's value must equal the number of checked-in visitors read from the
        // backend at this moment.
        Assert.Equal(checkedIn, dashboard.Tiles.Single(t => t.Id == "personManager").Value);
        // Quick actions come in this exact order, and the order is part of the assertion.
        Assert.Equal(["tickets", "personManager", "taskManager", "accessRights"], dashboard.QuickActions.Select(t => t.Id));
        var access = dashboard.ControlWidgets.Single(w => w.Id == "accessRights");
        // The access-rights widget reports "warning" as both its text and its type.
        Assert.Equal(("warning", "warning"), (access.StatusText, access.StatusType));
        Assert.Contains(dashboard.ListWidgets, w => w.Items.Count > 0);

        // A push about visitors refreshes the counts.
        // The shell's own connect may have been left in flight by an earlier test; connect here when it is not up.
        if (!NotificationService.Instance.IsConnectedTo(user.OrganizationId))
            await Task.WhenAny(Task.Delay(5000), NotificationService.Instance.ConnectAsync(user.OrganizationId, user.UserId,
                () => AuthService.Instance.AcquireTokenSilentAsync()));
        await Until(() => NotificationService.Instance.IsConnectedTo(user.OrganizationId), "the push connection");
        // An alarm stored without a priority still leaves the alarms widget in place.
        var bare = await ApiService.Instance.CreateAlarmAsync(new Alarm($"alarm-{Tag()}", "No priority", "m", null!, "Active", DateTime.UtcNow.ToString("O"), "X"));
        // The alarm's push is awaited before the reload, so the load reads a list that already
        // holds the alarm.
        await PushOf("created", bare.Id);
        await dashboard.LoadAsync();
        Assert.Contains(dashboard.ListWidgets, w => w.Id == "recentAlarms");
        Assert.Null(dashboard.ActivityErrorMessage);
        await ApiService.Instance.DeleteAlarmAsync(bare.Id);
        await PushOf("deleted", bare.Id);
        var last = "Live" + Tag();
        // The visitor is created already checked in. Until then waits for the tile to rise by one
        // without calling LoadAsync, so the push alone must update the count.
        var visitor = await NewVisitor(last, "checked_in");
        await Until(() => dashboard.Tiles.Single(t => t.Id == "personManager").Value == checkedIn + 1, "the visitor tile follows the push");
        await ApiService.Instance.DeleteVisitorAsync(visitor.Id);

        // Opening the add tile opens the module picker instead of navigating.
        await dashboard.OpenTileCommand.ExecuteAsync(dashboard.Tiles.Single(t => t.IsAdd));
        Assert.True(dashboard.ModulePicker.IsOpen);
        // Selecting a module in the picker is enough to add its tile and save it. No separate
        // apply command is run.
        dashboard.ModulePicker.Modules.Single(m => m.Id == "clients").IsSelected = true;
        await Until(() => dashboard.Tiles.Any(t => t.Id == "clients"), "the picked module gets a tile");
        var stored = await ApiService.Instance.GetDashboardModulesAsync(user.OrganizationId, user.UserId);
        Assert.Contains("clients", stored!.Modules);
        // The stored drawer pins still hold the entry they held before, so saving the dashboard
        // modules leaves NavModules alone.
        Assert.Contains("cctv", stored.NavModules!);

        // Removing the tile updates the page and the stored module list together.
        await dashboard.RemoveTileCommand.ExecuteAsync(dashboard.Tiles.Single(t => t.Id == "clients"));
        Assert.DoesNotContain(dashboard.Tiles, t => t.Id == "clients");
        stored = await ApiService.Instance.GetDashboardModulesAsync(user.OrganizationId, user.UserId);
        Assert.DoesNotContain("clients", stored!.Modules);
        // The removal leaves the drawer's pins as they were.
        Assert.Contains("cctv", stored.NavModules!);
    }

    [AvaloniaFact]
    public async Task EmptyDashboardOffersTheStarterSet()
    {
        await Ready();
        var dashboard = await ShellDashboard();
        // The current module ids are copied before emptying the dashboard, so the finally block
        // can put them back even if an assertion fails.
        var modules = dashboard.SelectedModuleIds.ToList();
        try
        {
            // Applying an empty selection must return null and leave the dashboard empty, which is
            // the state in which the starter set is offered.
            Assert.Null(await dashboard.ApplySelectionAsync([]));
            Assert.True(dashboard.IsDashboardEmpty);
            Assert.True(dashboard.CanOfferStarterSet);
            await dashboard.AddStarterSetCommand.ExecuteAsync(null);
            Assert.False(dashboard.IsDashboardEmpty);
            // The starter set puts these four modules first, in this order.
            Assert.Equal(["alarms", "tickets", "clients", "storeMode"], dashboard.SelectedModuleIds.Take(4));
        }
        finally
        {
            await dashboard.ApplySelectionAsync(modules);
        }
    }

    [AvaloniaFact]
    public async Task TileMenuReachesTheDashboardsRemoveCommand()
    {
        await Ready();
        // A dashboard of the test's own, disposed by using, not the shell's instance.
        using var dashboard = new DashboardViewModel();
        await dashboard.LoadAsync();
        // A real window is shown with the view bound to this dashboard. RunJobs lets the
        // dispatcher build the visual tree before it is searched.
        var window = new Window { Width = 1200, Height = 900, Content = new DashboardView { DataContext = dashboard } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // The first tile card bound to a real module, skipping the add tile, which has no remove
        // action.
        var card = window.GetVisualDescendants().OfType<HealthHeroCapsule>().First(c => c.DataContext is ModuleTile { IsAdd: false });
        var button = card.GetVisualDescendants().OfType<Button>().First();
        // The context menu is opened and the dispatcher run so its items exist. Exactly one menu
        // item must be present.
        button.ContextMenu!.Open(button);
        Dispatcher.UIThread.RunJobs();
        var item = button.ContextMenu.GetLogicalDescendants().OfType<MenuItem>().Single();
        // The item's command is the dashboard's own RemoveTileCommand instance, so the binding
        // inside the tile template reaches the dashboard.
        Assert.Same(dashboard.RemoveTileCommand, item.Command);
        button.ContextMenu.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task EveryDrawerEntryAndTileOpensItsPageAndPinsToTheDashboard()
    {
        var main = await Shell();
        // Every drawer entry except the dashboard must open a real page, neither a placeholder nor
        // nothing. The entries are copied with ToList before iterating.
        foreach (var item in main.NavItems.Where(i => i.Id != "dashboard").ToList())
        {
            await main.NavItemNavigateCommand.ExecuteAsync(item);
            Assert.False(Nav.CurrentPage is PlaceholderViewModel or null, $"{item.Id} opens a placeholder");
        }

        using var dashboard = new DashboardViewModel();
        await dashboard.LoadAsync();
        // Every module the dashboard knows, except the add tile, must open a real page too.
        foreach (var tile in dashboard.AllModules.Where(t => !t.IsAdd))
        {
            await dashboard.OpenTileCommand.ExecuteAsync(tile);
            Assert.False(Nav.CurrentPage is PlaceholderViewModel or null, $"tile {tile.Id} opens a placeholder");
        }

        var clients = main.NavItems.Single(i => i.Id == "clients");
        // The pin is toggled twice from whatever it was at the start, so the test ends with the
        // clients entry as it found it and checks each flip.
        var pinned = clients.IsOnDashboard;
        await main.ToggleDashboardPinCommand.ExecuteAsync(clients);
        Assert.Null(main.NavigationErrorMessage);
        Assert.Equal(!pinned, clients.IsOnDashboard);
        await main.ToggleDashboardPinCommand.ExecuteAsync(clients);
        Assert.Equal(pinned, clients.IsOnDashboard);
    }

    // ── My profile ─────────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task MyProfileSavesDataLanguageLocationPictureAndListsEveryModule()
    {
        var main = await Shell();
        // SignedIn is called again only to get the user's ids, since Shell returns the view model
        // alone.
        var user = await Backend.SignedIn();
        await main.NavItemNavigateCommand.ExecuteAsync(main.NavItems.Single(i => i.Id == "myProfile"));
        var profile = Assert.IsType<MyProfileViewModel>(Nav.CurrentPage);
        // The shell's auto-save indicator is this page's own status object, so the shell shows the
        // profile's saves.
        Assert.Same(profile.AutoSave.Status, main.CurrentAutoSave);
        // Original values are kept for the finally block, which writes them back through the same
        // auto-save.
        var (phone, office, language, store, zone) = (profile.PersonalPhone, profile.OfficeLocation, profile.SelectedLanguage,
            profile.SelectedCurrentStore, profile.SelectedCurrentZone);
        Assert.Equal(("Active", "Operations"), (profile.WorkStatus, profile.Department));
        // One language choice more than the offered languages. The extra is the one with a null
        // Tag, picked below, and saving it clears the stored "language" preference.
        Assert.Equal(profile.LanguageChoices.Count, SupportedLanguages.Offered.Count + 1);
        // Every page's module has a row, so a change there keeps it in the drawer.
        profile.IsModulesSectionOpen = true;
        await Until(() => profile.ModuleEditor.IsOpen, "the module placement");
        Assert.Contains(profile.ModuleEditor.Modules, m => m.Id == "userProfiles");
        Assert.Contains(profile.ModuleEditor.Modules, m => m.Id == "cctv");
        try
        {
            profile.PersonalPhone = "+47 900 00 001";
            profile.OfficeLocation = "Bergen";
            profile.SelectedLanguage = profile.LanguageChoices.First(c => c.Tag == null);
            // Changing the current store is saved along with the phone and office fields in the
            // single flush below.
            profile.SelectedCurrentStore = profile.CurrentScopeStores.Single(s => s.Id == "store-bergen");
            await profile.AutoSave.FlushAsync();
            Assert.Equal("Saved", main.CurrentAutoSave!.Text);
            Assert.Null(PreferencesService.Instance.GetString("language"));
            var saved = await ApiService.Instance.GetUserProfileAsync(user.UserId);
            Assert.Equal(("+47 900 00 001", "Bergen", "store-bergen"), (saved!.PersonalInformation?.PhoneNumber, saved.JobInformation?.OfficeLocation, saved.CurrentStoreId));

            // The picture is uploaded through the API, and a new view model is loaded to see it.
            // Removing it there clears the stored ProfilePictureUrl.
            await ApiService.Instance.UploadProfilePictureAsync(user.UserId, "jpeg"u8.ToArray());
            var again = new MyProfileViewModel();
            await again.LoadAsync();
            Assert.True(again.HasProfilePicture);
            await again.RemoveProfilePictureCommand.ExecuteAsync(null);
            Assert.False(again.HasProfilePicture);
            Assert.Null((await ApiService.Instance.GetUserProfileAsync(user.UserId))!.ProfilePictureUrl);
        }
        finally
        {
            profile.PersonalPhone = phone;
            profile.OfficeLocation = office;
            profile.SelectedLanguage = language;
            // The store is found by the saved one's id. The Until waits for that store's zones to
            // load before a zone is picked, because the zone list follows the store. With no saved
            // zone there is nothing to wait for.
            profile.SelectedCurrentStore = profile.CurrentScopeStores.First(s => s.Id == store?.Id);
            await Until(() => zone == null || profile.CurrentScopeZones.Any(z => z.Id == zone.Id), "the zones of the store");
            profile.SelectedCurrentZone = profile.CurrentScopeZones.FirstOrDefault(z => z.Id == zone?.Id);
            await profile.AutoSave.FlushAsync();
        }
        // After the restore the language preference reads "en", which the test expects the
        // original choice to have stored.
        Assert.Equal("en", PreferencesService.Instance.GetString("language"));
    }

    [AvaloniaFact]
    public async Task OrganizationSwitchShowsTheOtherOrganizationsStoresAndEditsSaveOrAreDiscardedThenSwitchBack()
    {
        await Ready();
        var profile = new MyProfileViewModel();
        Nav.NavigateToRoot(profile);
        await profile.LoadAsync();
        profile.IsOrganizationsSectionOpen = true;
        // Opening a section starts its load, so the test waits for at least two organizations and
        // then for the stores.
        await Until(() => profile.Organizations.Count >= 2, "the organizations");
        profile.IsStoresSectionOpen = true;
        await Until(() => profile.Stores.Any(s => s.Name == "Oslo Sentrum"), "the stores of Nordic Retail");
        try
        {
            // Switching sets ApiService's organization id and marks the chosen organization as
            // active in the list.
            await profile.SwitchOrganizationCommand.ExecuteAsync(profile.Organizations.Single(o => o.Id == "org-coastal"));
            Assert.Equal("org-coastal", ApiService.Instance.GetOrganizationId());
            Assert.True(profile.Organizations.Single(o => o.Id == "org-coastal").IsActive);
            // The open stores list shows the incoming organization's stores without being reopened.
            Assert.Contains(profile.Stores, s => s.Name == "Göteborg Hamn");
            Assert.DoesNotContain(profile.Stores, s => s.Name == "Oslo Sentrum");
            // Closing and reopening the stores section reloads it, and the reloaded list still
            // holds only the other organization's stores.
            profile.IsStoresSectionOpen = false;
            profile.IsStoresSectionOpen = true;
            await Until(() => profile.Stores.Any(s => s.Name == "Göteborg Hamn"), "the stores of Coastal Storage");
            Assert.DoesNotContain(profile.Stores, s => s.Name == "Oslo Sentrum");

            await profile.EditOrganizationCommand.ExecuteAsync(null);
            var contact = profile.EditOrgContact;
            profile.EditOrgContact = "desk@coastalstorage.example";
            // Closing the editor saves the contact change, as the backend read shows, and the next
            // open-and-close writes the previous contact back.
            await profile.CloseOrganizationEditorCommand.ExecuteAsync(null);
            Assert.Equal("desk@coastalstorage.example", (await ApiService.Instance.GetOrganizationsAsync()).Single(o => o.Id == "org-coastal").Contact);
            await profile.EditOrganizationCommand.ExecuteAsync(null);
            profile.EditOrgContact = contact;
            await profile.CloseOrganizationEditorCommand.ExecuteAsync(null);

            await profile.EditOrganizationCommand.ExecuteAsync(null);
            // A blank name is refused on flush, with the message coming through the auto-save
            // status. Discarding then drops the edit, so nothing remains unsaved.
            profile.EditOrgName = "";
            await profile.AutoSave.FlushAsync();
            Assert.Equal("Organization name is required.", profile.AutoSave.Status.Message);
            await profile.DiscardOrganizationEditsCommand.ExecuteAsync(null);
            Assert.False(profile.HasUnsavedEdits);
        }
        finally
        {
            // The finally block switches both the profile and AuthService back to the starting
            // organization, so later tests run there even if an assertion failed.
            await profile.SwitchOrganizationCommand.ExecuteAsync(profile.Organizations.Single(o => o.Id == "org-nordic"));
            AuthService.Instance.SwitchOrganization("org-nordic");
        }
        Assert.Equal("org-nordic", ApiService.Instance.GetOrganizationId());
    }

    [AvaloniaFact]
    public async Task StoresAreCreatedEditedAndDeletedThroughStoreEditBesideGroupsAndZones()
    {
        await Ready();
        var profile = new MyProfileViewModel();
        Nav.NavigateToRoot(profile);
        await profile.LoadAsync();
        profile.IsStoresSectionOpen = true;
        await Until(() => profile.Stores.Count > 0, "the stores");

        profile.CreateStoreCommand.Execute(null);
        var create = Assert.IsType<StoreEditViewModel>(Nav.CurrentPage);
        // Creating with no name is refused with the required-name message, and the page stays open
        // for the retry.
        await create.CreateCommand.ExecuteAsync(null);
        Assert.Equal("Store name is required.", create.ErrorMessage);
        var name = "Tromsø " + Tag();
        create.StoreName = name;
        create.StoreAddress = "Storgata 1";
        // A successful create returns to the profile, whose store list already holds the new store
        // without a reload.
        await create.CreateCommand.ExecuteAsync(null);
        Assert.Same(profile, Nav.CurrentPage);
        var store = profile.Stores.Single(s => s.Name == name);

        profile.EditStoreCommand.Execute(store);
        var edit = Assert.IsType<StoreEditViewModel>(Nav.CurrentPage);
        edit.City = "Tromsø";
        // The city edit auto-saves, and the flush updates both the profile's list and the backend.
        await edit.AutoSave.FlushAsync();
        Assert.Equal("Tromsø", profile.Stores.Single(s => s.Id == store.Id).City);
        Assert.Equal("Tromsø", (await ApiService.Instance.GetStoresAsync()).Single(s => s.Id == store.Id).City);
        Nav.GoBack();

        // Deleting from the profile removes the store from both its list and the backend.
        await profile.DeleteStoreCommand.ExecuteAsync(profile.Stores.Single(s => s.Id == store.Id));
        Assert.DoesNotContain(profile.Stores, s => s.Id == store.Id);
        Assert.DoesNotContain(await ApiService.Instance.GetStoresAsync(), s => s.Id == store.Id);

        // Sub-tab "1" loads store groups and "2" loads zones, each when it is chosen, so both are
        // waited for.
        profile.SetStoresSubTabCommand.Execute("1");
        await Until(() => profile.StoreGroups.Any(g => g.Name == "West Coast"), "the store groups");
        profile.SetStoresSubTabCommand.Execute("2");
        await Until(() => profile.Zones.Any(z => z.Name == "Back Room"), "the zones");
    }

    [AvaloniaFact]
    public async Task AccountDeletionAsksForASuccessorThenIsRequestedAndCancelled()
    {
        await Ready();
        var profile = new MyProfileViewModel();
        await profile.LoadAsync();
        var deletion = profile.AccountDeletion;
        Assert.True(deletion.ShowDeleteAccountAction);

        await deletion.BeginRequestCommand.ExecuteAsync(null);
        // The user's only organization is offered, and the request cannot go on until an action is
        // chosen for it.
        var nordic = Assert.Single(deletion.OrganizationChoices);
        Assert.Equal("Nordic Retail AS", nordic.OrganizationName);
        deletion.ContinueToConfirmationCommand.Execute(null);
        Assert.False(deletion.IsConfirming);
        nordic.SelectedAction = AccountDeletionOrganizationAction.TransferOwnership;
        // Choosing a transfer of ownership is still not enough. A successor must be picked before
        // the confirmation step opens.
        deletion.ContinueToConfirmationCommand.Execute(null);
        Assert.False(deletion.IsConfirming);
        nordic.SelectedSuccessor = nordic.EligibleSuccessors.Single(s => s.DisplayName == "Ola Hansen");
        deletion.ContinueToConfirmationCommand.Execute(null);
        Assert.True(deletion.IsConfirming);
        try
        {
            // Confirming stores a request with status Requested and hides the delete action.
            await deletion.ConfirmCommand.ExecuteAsync(null);
            Assert.Null(deletion.ErrorMessage);
            Assert.Equal(AccountDeletionRequestStatus.Requested, (await ApiService.Instance.GetAccountDeletionRequestAsync())!.Status);
            Assert.False(deletion.ShowDeleteAccountAction);
        }
        finally
        {
            // The finally block asks to cancel and reuses ConfirmCommand, which then sends the
            // cancellation, so the request ends cancelled even if an assertion above failed.
            deletion.AskToCancelCommand.Execute(null);
            await deletion.ConfirmCommand.ExecuteAsync(null);
        }
        Assert.Equal(AccountDeletionRequestStatus.Cancelled, (await ApiService.Instance.GetAccountDeletionRequestAsync())!.Status);
        Assert.True(deletion.ShowDeleteAccountAction);
    }

    [AvaloniaFact]
    public async Task PendingInvitationsAreDeclinedAndAccepted()
    {
        var user = await Ready();
        // An organization the user is invited to: made, left, and the invitation sent (the stand-in's super admin may).
        async Task<string> Invited(string name)
        {
            // The new organization's id is read from the creation response's "id" property.
            var org = (await Raw(HttpMethod.Post, "/api/organizations", new { name })).GetProperty("id").GetString()!;
            await Raw(HttpMethod.Delete, $"/api/organizations/{org}/userProfiles/{user.UserId}");
            await Raw(HttpMethod.Post, $"/api/organizations/{org}/userProfiles", new { email = user.Email, role = "StoreWorker" });
            return org;
        }
        var banner = new PendingInvitationsViewModel();
        var (declined, accepted) = ("Fjord " + Tag(), "Vidde " + Tag());
        var (first, second) = (await Invited(declined), await Invited(accepted));
        // The banner is given the freshly read profile. With two pending invitations its message
        // mentions one more beyond the one shown.
        banner.ApplyProfile(user.UserId, await ApiService.Instance.GetUserProfileAsync(user.UserId));
        Assert.True(banner.IsOpen);
        Assert.Contains("1 more invitation", banner.Message);

        var acceptedEvents = 0;
        banner.InvitationAccepted += () => acceptedEvents++;
        // The title names the invitation on top, and that is the one the decline below acts on.
        var top = banner.Title.Contains(declined) ? first : second;
        // Neither organization appears in the user's organization list while its invitation is
        // pending.
        Assert.DoesNotContain(await ApiService.Instance.GetOrganizationsAsync(), o => o.Id == first || o.Id == second);
        await banner.DeclineCommand.ExecuteAsync(null);
        // The decline handles the top invitation and the accept handles the other. The banner
        // closes after both, and the accepted event fires exactly once.
        await banner.AcceptCommand.ExecuteAsync(null);
        Assert.False(banner.IsOpen);
        Assert.Equal(1, acceptedEvents);

        var memberships = (await ApiService.Instance.GetUserProfileAsync(user.UserId))!.Organizations!;
        var kept = top == first ? second : first;
        // The declined membership is gone, and the kept one is marked accepted.
        Assert.DoesNotContain(memberships, m => m.OrganizationId == top);
        Assert.True(memberships.Single(m => m.OrganizationId == kept).Accepted);
        // The organization list the profile shows now holds the accepted one.
        Assert.Contains(await ApiService.Instance.GetOrganizationsAsync(), o => o.Id == kept);
        // The user leaves the accepted organization, so later tests see only the memberships they
        // started with.
        await Raw(HttpMethod.Delete, $"/api/organizations/{kept}/userProfiles/{user.UserId}");
    }

    // ── Users and shifts ────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task UserIsInvitedWithARoleShownEvenInactiveEditedAndRemoved()
    {
        await Ready();
        var users = new UserManagementViewModel();
        Nav.NavigateToRoot(users);
        await users.LoadAsync();
        Assert.Contains(users.Users, u => u.FullName == "Ola Hansen");

        await users.NavigateToInviteCommand.ExecuteAsync(null);
        var invite = Assert.IsType<InviteUserViewModel>(Nav.CurrentPage);
        // Roles are offered in this order, with StoreWorker chosen by default.
        Assert.Equal(["Administrator", "Store Manager", "Security", "StoreWorker"], invite.Roles.Select(r => r.RoleName));
        Assert.Equal("StoreWorker", invite.SelectedRole?.RoleName);
        invite.Email = "not-an-address";
        await invite.InviteCommand.ExecuteAsync(null);
        // An address without a valid form is refused before any invite is sent.
        Assert.Equal("That does not look like an email address.", invite.ErrorMessage);
        var email = $"hege.{Tag()}@nordicretail.example";
        invite.Email = email;
        await invite.InviteCommand.ExecuteAsync(null);
        Assert.Same(users, Nav.CurrentPage);
        var row = users.Users.Single(u => u.Email == email);
        // The invited user is listed at once as a pending member.
        Assert.True(row.IsPendingMember);

        await users.SelectUserCommand.ExecuteAsync(row);
        var detail = Assert.IsType<UserDetailViewModel>(Nav.CurrentPage);
        // The invitation's push reloads the page on screen half a second later; edits go in after it.
        await Task.Delay(700);
        await Until(() => !detail.IsLoading, "the reload settles");
        detail.OfficeLocation = "Lager";
        // Marking the user inactive is saved with the office change. The user stays in user
        // management but is left out of the persons list below.
        detail.IsActiveUser = false;
        await detail.AutoSave.FlushAsync();
        Assert.Equal("Lager", (await ApiService.Instance.GetUserProfileAsync(row.UserId))!.JobInformation?.OfficeLocation);
        Nav.GoBack();
        await users.LoadAsync();
        Assert.Contains(users.Users, u => u.Email == email);
        var persons = new PersonsViewModel();
        await persons.LoadAsync();
        Assert.DoesNotContain(persons.FilteredUsers, u => u.Email == email);

        await users.SelectUserCommand.ExecuteAsync(users.Users.Single(u => u.Email == email));
        detail = Assert.IsType<UserDetailViewModel>(Nav.CurrentPage);
        detail.AskRemoveCommand.Execute(null);
        // Removal needs AskRemove before ConfirmRemove. It returns to the user list and deletes
        // the profile from the backend.
        await detail.ConfirmRemoveCommand.ExecuteAsync(null);
        Assert.Same(users, Nav.CurrentPage);
        Assert.DoesNotContain(users.Users, u => u.Email == email);
        Assert.DoesNotContain(await ApiService.Instance.GetUserProfilesAsync(true), u => u.Email == email);
    }

    [AvaloniaFact]
    public async Task ShiftIsCreatedOnTheCalendarEditedAndDeleted()
    {
        await Ready();
        var users = new UserManagementViewModel();
        Nav.NavigateToRoot(users);
        // Tab 1 starts loading shifts and the month calendar, so the test waits for shifts and a
        // 42-day calendar grid.
        users.ActiveTab = 1;
        await Until(() => users.Shifts.Count > 0 && users.CalendarDays.Count == 42, "the shifts and the month");

        await users.NewShiftCommand.ExecuteAsync(null);
        var create = Assert.IsType<ShiftDetailViewModel>(Nav.CurrentPage);
        var title = "Stocktake " + Tag();
        create.ShiftTitle = title;
        // Creating with only a title is refused with an error. The store and an assignee are then
        // set before the retry.
        await create.CreateShiftCommand.ExecuteAsync(null);
        Assert.NotNull(create.ErrorMessage);
        create.SelectedShiftStore = create.ShiftStores.Single(s => s.Name == "Oslo Sentrum");
        create.SelectedShiftAssignableUser = create.ShiftAssignableUsers.First(u => u.FullName == "Kari Nilsen");
        create.AddShiftAssigneeCommand.Execute(null);
        await create.CreateShiftCommand.ExecuteAsync(null);
        Assert.Null(create.ErrorMessage);
        Assert.Same(users, Nav.CurrentPage);

        await users.RefreshShiftsCommand.ExecuteAsync(null);
        var shift = users.Shifts.Single(s => s.Title == title);
        // The new shift sits in today's calendar cell, so a shift created without a date falls on
        // today.
        Assert.Contains(users.CalendarDays.Single(d => d.IsToday).Shifts, s => s.Id == shift.Id);
        Assert.Contains(users.CalendarShifts, s => s.Id == shift.Id);

        await users.SelectShiftCommand.ExecuteAsync(shift);
        var edit = Assert.IsType<ShiftDetailViewModel>(Nav.CurrentPage);
        // The edit page opens with the start time 09:00 and the chosen store. Changing the end
        // time auto-saves to the backend.
        Assert.Equal(("09:00", "Oslo Sentrum"), (edit.ShiftStartTime, edit.SelectedShiftStore?.Name));
        edit.ShiftEndTime = "13:00";
        await edit.AutoSave.FlushAsync();
        Assert.Equal("13:00", (await ApiService.Instance.GetShiftsAsync()).Single(s => s.Id == shift.Id).EndTime);
        // Deleting from the edit page removes the shift from the backend.
        await edit.DeleteShiftCommand.ExecuteAsync(null);
        Assert.DoesNotContain(await ApiService.Instance.GetShiftsAsync(), s => s.Id == shift.Id);
    }

    [AvaloniaFact]
    public async Task WeeklyShiftRepeatsOnItsDaysAndAnOccurrenceOpensItsSeries()
    {
        await Ready();
        var users = new UserManagementViewModel();
        users.ActiveTab = 1;
        await Until(() => users.CalendarDays.Count == 42, "the month");
        // The test expects exactly one recurring shift to exist, and takes the weekday of its
        // start date.
        var series = users.Shifts.Single(s => s.IsRecurring);
        var seriesDay = DateTime.Parse(series.Date).DayOfWeek;
        // Occurrences are the calendar's shifts whose ParentShiftId is the series id, and each
        // must fall on the series' weekday.
        var occurrences = users.CalendarDays.SelectMany(d => d.Shifts.Select(s => (d.Date, s))).Where(x => x.s.ParentShiftId == series.Id).ToList();
        Assert.NotEmpty(occurrences);
        Assert.All(occurrences, x => Assert.Equal(seriesDay, x.Date.DayOfWeek));

        await users.SelectShiftCommand.ExecuteAsync(occurrences[0].s);
        var detail = Assert.IsType<ShiftDetailViewModel>(Nav.CurrentPage);
        // Selecting an occurrence opens the series itself, as the route key built from the series
        // id shows.
        Assert.Equal($"shiftDetail:{series.Id}", detail.Route.RouteKey);
        await Until(() => detail.ShiftZones.Count > 0, "the series' zones");

        // A weekly series over a year old with two days picked shows on both, today and tomorrow.
        var days = await ApiService.Instance.CreateShiftAsync(new ShiftRecord
        {
            Title = "Days " + Tag(), Date = DateTime.Today.AddDays(-400).ToString("yyyy-MM-dd"), StartTime = "08:00", EndTime = "12:00",
            StoreId = "store-oslo", StoreName = "Oslo Sentrum", IsRecurring = true, Recurrence = new RecurrencePattern
                { Type = "weekly", Interval = 1, DaysOfWeek = [(int)DateTime.Today.DayOfWeek, (int)DateTime.Today.AddDays(1).DayOfWeek] },
        });
        try
        {
            await users.RefreshShiftsCommand.ExecuteAsync(null);
            // The series started 400 days ago, and it still shows in both today's and tomorrow's
            // cells. The finally block deletes it even if a check fails.
            Assert.Contains(users.CalendarDays.Single(d => d.IsToday).Shifts, s => s.ParentShiftId == days.Id);
            Assert.Contains(users.CalendarDays.Single(d => d.Date == DateTime.Today.AddDays(1)).Shifts, s => s.ParentShiftId == days.Id);
        }
        finally
        {
            await ApiService.Instance.DeleteShiftAsync(days.Id);
        }
    }

    // ── Store mode, persons, employee, debug log ───────────────────────────

    [AvaloniaFact]
    public async Task StoreModeChangesForTheChosenStoreAndBack()
    {
        await Ready();
        var modes = new StoreModeViewModel();
        await modes.LoadAsync();
        // The mode list and the current mode load separately, so both are waited for.
        await Until(() => modes.AvailableModes.Count > 0 && modes.CurrentMode != null, "the store's modes");
        Assert.Equal("Oslo Sentrum", modes.ScopeLabel);
        var before = modes.CurrentMode!;
        // Any mode other than the current one. The finally block requests the original again, and
        // the backend is checked after it.
        var other = modes.AvailableModes.First(m => m.Id != before.Id);
        try
        {
            await modes.RequestModeChangeCommand.ExecuteAsync(other);
            Assert.Null(modes.ErrorMessage);
            Assert.Equal(other.Name, modes.CurrentModeName);
            // The change is stored for the store's scope, not only shown on the page.
            Assert.Equal(other.Id, (await ApiService.Instance.GetStoreModeForScopeAsync("store-oslo")).currentMode);
        }
        finally
        {
            await modes.RequestModeChangeCommand.ExecuteAsync(before);
        }
        Assert.Equal(before.Id, (await ApiService.Instance.GetStoreModeForScopeAsync("store-oslo")).currentMode);
    }

    [AvaloniaFact]
    public async Task PersonsFilterByDepartmentAndSearchAndEmployeeShowsTheSignedInPerson()
    {
        await Ready();
        var persons = new PersonsViewModel();
        await persons.LoadAsync();
        Assert.Contains("Sales", persons.Departments);
        persons.SelectedFilter = "Sales";
        // The department filter leaves exactly one person.
        Assert.Equal("Kari Nilsen", Assert.Single(persons.FilteredUsers).FullName);
        persons.SelectedFilter = "All";
        // Setting the filter back to All and searching in upper case still finds exactly one
        // person, so the search ignores case.
        persons.SearchText = "OLA.HANSEN";
        Assert.Equal("Ola Hansen", Assert.Single(persons.FilteredUsers).FullName);

        var employee = new EmployeeViewModel();
        await employee.LoadAsync();
        // The employee page shows the signed-in user's name and Available as the selected status,
        // and Busy is offered as well.
        Assert.Equal(("Anna Berg", "Available"), (employee.DisplayName, employee.SelectedStatus));
        Assert.Contains("Busy", employee.Statuses);
    }

    [AvaloniaFact]
    public async Task DebugLogShowsEntriesRequestsAndCopies()
    {
        await Ready();
        // An API call is made first so the debug log holds at least one request entry.
        await ApiService.Instance.GetVisitorsAsync();
        var debug = new DebugLogViewModel();
        await debug.LoadAsync();
        try
        {
            Assert.True(debug.EntryCount > 0 && debug.ApiEntryCount > 0);
            // Selecting a logged request that has a response body fills the response JSON view.
            debug.SelectedApiEntry = debug.Console.Entries.First(e => e.ResponseBody != null);
            Assert.False(string.IsNullOrEmpty(debug.ResponseJson));
            Assert.Contains("Tenant:", debug.ConnectionParamsText);
            // Copying everything reports through StatusMessage.
            await debug.CopyAllCommand.ExecuteAsync(null);
            Assert.False(string.IsNullOrEmpty(debug.StatusMessage));
            await ApiService.Instance.GetStoresAsync();
            // After another request the API entry count equals the console's entry count, so the
            // count follows entries logged while the page is open.
            Assert.Equal(debug.Console.Entries.Count, debug.ApiEntryCount);
        }
        finally
        {
            // Cleanup runs even when an assertion fails.
            debug.Cleanup();
        }
    }
}
