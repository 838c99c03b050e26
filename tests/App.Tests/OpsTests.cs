using App.Models;
using App.Services;
using App.Services.DeviceServices;
using App.Services.Embedded;
using App.Services.Floorplan;
using App.ViewModels;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Xunit;
using static App.Tests.Backend;

namespace App.Tests;

/// <summary>Customer manager, access control, perimeter, the module pages, hardware test, kiosk and floor plans.</summary>
public class OpsTests
{
    /// <summary>
    /// The shared navigator. Tests read CurrentPage to learn which page a command opened.
    /// </summary>
    static readonly NavigationService Nav = NavigationService.Instance;

    /// <summary>
    /// Creates a person customer straight through the API, so a test can start from a record it
    /// owns without going through the create page. The null-forgiving return means a failed create
    /// shows up later as a null reference.
    /// </summary>
    static async Task<CustomerDto> NewCustomer(string tag)
    {
        // The name is cut to 20 characters, so how much of the Guid survives depends on the tag.
        // "Ops Card " takes 9 characters and leaves 11 hex digits, while "Ops Contract " takes 13
        // and leaves 7.
        var name = $"Ops {tag} {Guid.NewGuid():N}"[..20];
        return (await ApiService.Instance.CreateCustomerAsync(new CreateCustomerRequestDto { Type = "person", DisplayName = name }))!;
    }

    /// <summary>
    /// Signs in, makes a fresh manager the root page, loads it and asserts there was no load error.
    /// Pages opened from the manager return to it, and the tests inspect its lists after those
    /// pages save.
    /// </summary>
    static async Task<CustomerManagerViewModel> Manager()
    {
        await Backend.SignedIn();
        var manager = new CustomerManagerViewModel();
        Nav.NavigateToRoot(manager);
        await manager.LoadAsync();
        Assert.Null(manager.ErrorMessage);
        return manager;
    }

    [AvaloniaFact]
    public async Task CustomerIsAddedEditedBlockedUnblockedAndArchivedFromTheManager()
    {
        // The manager must list a customer named "Per Olsen" from the backend's data and report at
        // least one active customer.
        var manager = await Manager();
        Assert.Contains(manager.Customers, c => c.DisplayName == "Per Olsen");
        Assert.True(manager.ActiveCustomers > 0);

        manager.AddNewCommand.Execute(null);
        var create = Assert.IsType<CustomerCreateViewModel>(Nav.CurrentPage);
        // Saving the empty form must stop at the name check.
        await create.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a name.", create.ErrorMessage);
        // A unique last name lets Assert.Single find exactly this test's row later.
        var last = "Ops" + Guid.NewGuid().ToString("N")[..8];
        create.FirstName = "Ingrid";
        create.LastName = last;
        await create.SaveCommand.ExecuteAsync(null);
        Assert.Null(create.ErrorMessage);
        // Back on the manager, its reload runs; a user opens the row once the list stands.
        await Until(() => !manager.IsLoading, "the manager's reload");

        // The new row is a person in status active, and its display name is built from the first
        // and last names.
        var row = Assert.Single(manager.Customers, c => c.LastName == last);
        Assert.Equal(("person", "active", $"Ingrid {last}"), (row.Type, row.Status, row.DisplayName));
        // The company filter hides this person. "all" brings the row back before it is opened.
        manager.SelectTypeCommand.Execute("company");
        Assert.DoesNotContain(manager.Customers, c => c.Id == row.Id);
        manager.SelectTypeCommand.Execute("all");

        manager.OpenCustomerCommand.Execute(row);
        var detail = Assert.IsType<CustomerDetailViewModel>(Nav.CurrentPage);
        await detail.LoadAsync();
        detail.Phone = "+47 999 00 111";
        // Flushing forces the pending autosave before the server is read. Without it, the read
        // could still see the old phone.
        await detail.AutoSave.FlushAsync();
        Assert.Equal("+47 999 00 111", (await ApiService.Instance.GetCustomerAsync(row.Id))!.Phone);

        // Blocking takes three calls. The first opens the form, the second with no reason gives an
        // error, and the third with a reason blocks.
        await detail.BlockCommand.ExecuteAsync(null);
        Assert.True(detail.ShowBlockForm);
        await detail.BlockCommand.ExecuteAsync(null);
        Assert.Equal("Enter a reason for blocking.", detail.ErrorMessage);
        detail.BlockReasonInput = "Lost ID";
        await detail.BlockCommand.ExecuteAsync(null);
        Assert.True(detail.IsBlocked);
        Assert.Equal(("blocked", "Lost ID"), ((await ApiService.Instance.GetCustomerAsync(row.Id))!.Status, detail.BlockReason));
        // The manager is not reloaded here, so the blocked row must already be in its list from
        // the detail page's block.
        manager.SelectCustomerStatusCommand.Execute("blocked");
        Assert.Contains(manager.Customers, c => c.Id == row.Id);

        await detail.UnblockCommand.ExecuteAsync(null);
        Assert.Equal("active", (await ApiService.Instance.GetCustomerAsync(row.Id))!.Status);
        // After unblocking, the customer can be blocked again.
        Assert.True(detail.CanBlock);

        await detail.ArchiveCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        Assert.Equal("archived", (await ApiService.Instance.GetCustomerAsync(row.Id))!.Status);
        // The manager is reloaded before the archived filter is applied, and the archived row must
        // then appear.
        await manager.LoadAsync();
        manager.SelectCustomerStatusCommand.Execute("archived");
        Assert.Contains(manager.Customers, c => c.Id == row.Id);
    }

    [AvaloniaFact]
    public async Task CardIsIssuedActivatedBlockedUnblockedLostAndReplaced()
    {
        var manager = await Manager();
        var customer = await NewCustomer("Card");
        // Tab 1 is the cards tab, so AddNew opens the card issue page.
        manager.SelectedTab = 1;
        manager.AddNewCommand.Execute(null);
        var issue = Assert.IsType<CardIssueViewModel>(Nav.CurrentPage);
        await issue.LoadAsync();
        // With no customer selected, saving stops with an error.
        await issue.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Please select a customer.", issue.ErrorMessage);

        // Choosing the customer fills the holder name from its display name.
        issue.SelectedCustomer = issue.Customers.Single(c => c.Id == customer.Id);
        Assert.Equal(customer.DisplayName, issue.HolderName);
        var number = "OPS-" + Guid.NewGuid().ToString("N")[..6];
        // The number is padded with spaces. The lookup below uses the bare number, so the issue
        // page must trim it before saving.
        issue.CardNumber = $"  {number} ";
        await issue.SaveCommand.ExecuteAsync(null);
        Assert.Null(issue.ErrorMessage);

        // The issued card must appear in the manager's cards without a reload, still awaiting
        // activation.
        var card = Assert.Single(manager.Cards, c => c.CardNumber == number);
        Assert.Equal("pendingActivation", card.Status);
        manager.OpenCardCommand.Execute(card);
        var detail = Assert.IsType<CardDetailViewModel>(Nav.CurrentPage);
        // A card pending activation can be activated but not yet blocked.
        Assert.True(detail.CanActivate);
        Assert.False(detail.CanBlock);

        await detail.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("active", detail.Status);
        await detail.BlockCommand.ExecuteAsync(null);
        Assert.Equal("blocked", detail.Status);
        // A blocked card offers both unblock and replace.
        Assert.True(detail.CanUnblock && detail.CanReplace);
        await detail.UnblockCommand.ExecuteAsync(null);
        Assert.Equal("active", detail.Status);
        await detail.ReportLostCommand.ExecuteAsync(null);
        Assert.Equal("lost", detail.Status);
        // The manager's row follows the detail page's status change to lost.
        Assert.Equal("lost", Assert.Single(manager.Cards, c => c.Id == card.Id).Status);

        // Replacing is two-step like blocking. The first call shows the form, and an empty number
        // gives an error.
        await detail.ReplaceCommand.ExecuteAsync(null);
        Assert.True(detail.ShowReplaceForm);
        await detail.ReplaceCommand.ExecuteAsync(null);
        Assert.Equal("Enter the new card number.", detail.ErrorMessage);
        detail.ReplaceCardNumber = number + "-2";
        await detail.ReplaceCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        // The replacement card is listed as a new card pending activation, and the server marks
        // the old one as replaced.
        Assert.Contains(manager.Cards, c => c.CardNumber == number + "-2" && c.Status == "pendingActivation");
        var stored = await ApiService.Instance.GetAllCardsAsync();
        Assert.Equal("replaced", stored.Single(c => c.Id == card.Id).Status);
    }

    [AvaloniaFact]
    public async Task CardIssueShowsTheServersRefusalAndStaysOpen()
    {
        var manager = await Manager();
        var customer = await NewCustomer("Dup");
        // The issue page is built with the manager and pushed on top of it, so the test can check
        // that the page stays current after a refusal.
        var issue = new CardIssueViewModel(manager);
        Nav.NavigateTo(issue);
        await issue.LoadAsync();

        issue.SelectedCustomer = issue.Customers.Single(c => c.Id == customer.Id);
        // The server must refuse this number with 409 Conflict. The page shows the HTTP
        // exception's message after its own prefix.
        issue.CardNumber = "0001-4455";
        await issue.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Failed to issue card: Response status code does not indicate success: 409 (Conflict).", issue.ErrorMessage);
        // A refused save must leave the user on the issue page to correct the input.
        Assert.Same(issue, Nav.CurrentPage);

        // The server must also refuse this customer with a 409. The test requires only that the
        // message mentions 409 and that saving has ended, so the save button is usable again.
        issue.SelectedCustomer = issue.Customers.Single(c => c.DisplayName == "Sara Moe");
        issue.CardNumber = "OPS-" + Guid.NewGuid().ToString("N")[..6];
        await issue.SaveCommand.ExecuteAsync(null);
        Assert.Contains("409", issue.ErrorMessage);
        Assert.False(issue.IsSaving);
    }

    [AvaloniaFact]
    public async Task ContractIsCreatedOnARackSuspendedRenewedAndTerminatedFreeingItsUnit()
    {
        var manager = await Manager();
        var customer = await NewCustomer("Contract");
        // Tab 2 is the contracts tab, so AddNew opens the contract create page.
        manager.SelectedTab = 2;
        manager.AddNewCommand.Execute(null);
        var create = Assert.IsType<ContractCreateViewModel>(Nav.CurrentPage);
        await create.LoadAsync();
        create.SelectedCustomer = create.Customers.Single(c => c.Id == customer.Id);
        create.HasEndDate = true;
        // An end date one day before the start must fail validation.
        create.EndDate = create.StartDate.AddDays(-1);
        await create.SaveCommand.ExecuteAsync(null);
        Assert.Equal("End date must be after the start date.", create.ErrorMessage);

        create.EndDate = create.StartDate.AddMonths(6);
        // The contract is placed on this rack. The unit checks below expect unit N2 to become
        // rented as a result.
        create.RackDeviceId = "dev-rack-n";
        // The billing amount is entered as text with a dot as the decimal separator.
        create.BillingAmount = "499.50";
        await create.SaveCommand.ExecuteAsync(null);
        Assert.Null(create.ErrorMessage);
        // The new contract must be in the manager's list as active.
        var contract = Assert.Single(manager.Contracts, c => c.CustomerId == customer.Id);
        Assert.Equal("active", contract.Status);

        // The manager is reloaded so the unit list shows the new rental. Tab 3 then lists units
        // filtered to those rented.
        await manager.LoadAsync();
        manager.SelectedTab = 3;
        manager.SelectUnitStateCommand.Execute("rented");
        Assert.Contains(manager.Units, u => u.UnitNumber == "N2");
        // The summary begins with the count of units shown, followed by "of".
        Assert.StartsWith($"{manager.Units.Count} of ", manager.UnitsSummary);

        manager.SelectedTab = 2;
        manager.OpenContractCommand.Execute(manager.Contracts.Single(c => c.Id == contract.Id));
        var detail = Assert.IsType<ContractDetailViewModel>(Nav.CurrentPage);
        // The contract holds exactly one unit.
        Assert.Equal(1, detail.UnitCount);
        await detail.SuspendCommand.ExecuteAsync(null);
        Assert.Equal("suspended", detail.Status);
        Assert.False(detail.CanSuspend);

        // The first renew call only opens the form and leaves the status suspended. The second
        // call, with a new end date, makes the contract active again and closes the form.
        await detail.RenewCommand.ExecuteAsync(null);
        Assert.True(detail.ShowRenewForm);
        Assert.Equal("suspended", detail.Status);
        detail.NewEndDate = "2030-01-31";
        await detail.RenewCommand.ExecuteAsync(null);
        Assert.Equal(("active", "2030-01-31", false), (detail.Status, detail.EndDate, detail.ShowRenewForm));

        // Terminating is two-step but needs no input. The second call terminates, after which no
        // renew, suspend or terminate action remains.
        await detail.TerminateCommand.ExecuteAsync(null);
        Assert.True(detail.ShowTerminateForm);
        await detail.TerminateCommand.ExecuteAsync(null);
        Assert.Equal("terminated", detail.Status);
        Assert.False(detail.CanRenew || detail.CanSuspend || detail.CanTerminate);
        Assert.Equal("terminated", (await ApiService.Instance.GetAllContractsAsync()).Single(c => c.Id == contract.Id).Status);
        // Terminating frees the rack's unit, so the server reports N2 as available again.
        Assert.Equal("available", (await ApiService.Instance.GetUnitsAsync()).Single(u => u.UnitNumber == "N2").RentalStatus);
    }

    [AvaloniaFact]
    public async Task ManagerKeepsACreatedRowUntilTheServerEchoesIt()
    {
        var manager = await Manager();
        manager.SelectedTab = 2;
        // The tab and status filter are set away from their defaults, so the next step can check
        // that registering resets them.
        manager.CustomerStatusFilter = "blocked";
        // The id is made locally and is never sent to the server.
        var pending = new CustomerDto { Id = "cus-pending-" + Guid.NewGuid().ToString("N")[..6], DisplayName = "Pending Ops", Status = "active" };

        // Registering a created customer switches to the customers tab, sets the status filter to
        // all, and puts the row first.
        manager.RegisterCreatedCustomer(pending);
        Assert.Equal((0, "all"), (manager.SelectedTab, manager.CustomerStatusFilter));
        Assert.Same(pending, manager.Customers[0]);

        // The server's list lacks this id, yet after a reload the row stays first. The manager
        // keeps registered rows until the server returns them.
        await manager.LoadAsync();
        Assert.Equal(pending.Id, manager.Customers[0].Id);
        // The search matches "Pending Ops" regardless of case and narrows the list to this single
        // row.
        manager.SearchText = "pending ops";
        Assert.Equal(pending.Id, Assert.Single(manager.Customers).Id);
    }

    [AvaloniaFact]
    public async Task OneTimeCodeIsGeneratedRecordedLoggedAndRevoked()
    {
        await Backend.SignedIn();
        var access = new AccessControlViewModel();
        Nav.NavigateToRoot(access);
        await access.LoadAsync();
        Assert.Null(access.ErrorMessage);
        // With no filter, the total equals the number of listed access points.
        Assert.Equal(access.AccessPoints.Count, access.TotalAccessPoints);
        // The store filter narrows the list to Bergen's single access point. It is then reset to
        // empty.
        access.SelectedStoreFilter = "Bergen Bryggen";
        Assert.Equal("Bergen Back Door", Assert.Single(access.AccessPoints).Name);
        access.SelectedStoreFilter = "";

        access.OpenGenerateDialogCommand.Execute(null);
        var otc = Assert.IsType<OtcCreateViewModel>(Nav.CurrentPage);
        await otc.LoadAsync();
        // Generating with no access point selected stops with an error.
        await otc.GenerateOtcCommand.ExecuteAsync(null);
        Assert.Equal("Please select an access point.", otc.ErrorMessage);
        otc.SelectedAccessPoint = otc.AccessPoints.Single(p => p.Name == "Staff Door");
        // Staff Door needs a lock user, so generating without one gives the lock-user error.
        Assert.True(otc.RequiresLockUser);
        await otc.GenerateOtcCommand.ExecuteAsync(null);
        Assert.StartsWith("Please select a lock user", otc.ErrorMessage);

        // Choosing the lock user fills the issued-to name and email from that user.
        otc.SelectedLockUser = otc.LockUsers.Single(u => u.Name == "Ola Hansen");
        Assert.Equal(("Ola Hansen", "ola.hansen@nordicretail.example"), (otc.OtcIssuedTo, otc.OtcEmail));
        // A unique purpose lets the record lookup below match only this test's code.
        otc.OtcPurpose = "Ops " + Guid.NewGuid().ToString("N")[..6];
        await otc.GenerateOtcCommand.ExecuteAsync(null);
        Assert.Null(otc.ErrorMessage);
        Assert.True(otc.HasGeneratedCode);
        // The code is six digits, and it is valid for exactly fifteen minutes from its start.
        Assert.Matches("^[0-9]{6}$", otc.GeneratedCode);
        Assert.Equal(TimeSpan.FromMinutes(15), DateTimeOffset.Parse(otc.GeneratedValidUntil) - DateTimeOffset.Parse(otc.GeneratedValidFrom));

        var record = (await ApiService.Instance.GetOneTimeCodesAsync()).Single(c => c.Code == otc.GeneratedCode && c.Purpose == otc.OtcPurpose);
        Assert.Equal(("active", "Ola Hansen", "Staff Door"), (record.Status, record.IssuedTo, record.AccessPointName));
        // Issuing also writes an access log entry whose method names the code.
        Assert.Contains(await ApiService.Instance.GetAccessLogsAsync(), l => l.AccessType == "OTC Issued" && l.Method == $"Code: {record.Code}");

        await access.RefreshAsync();
        access.SelectedTab = 1;
        Assert.Contains(access.OneTimeCodes, c => c.Id == record.Id);
        // Revoking by id removes the code from the page's list, and the server keeps it as
        // revoked.
        await access.RevokeOtcCommand.ExecuteAsync(record.Id);
        Assert.Null(access.ErrorMessage);
        Assert.DoesNotContain(access.OneTimeCodes, c => c.Id == record.Id);
        Assert.Equal("revoked", (await ApiService.Instance.GetOneTimeCodesAsync()).Single(c => c.Id == record.Id).Status);
        access.SelectedTab = 2;
        // The log tab must show a row with the code's id in status revoked.
        Assert.Contains(access.AccessLogs, l => l.Id == record.Id && l.Status == "revoked");
    }

    [AvaloniaFact]
    public async Task OneTimeCodeNeedsALockUserWithIdAndTheRightPin()
    {
        await Backend.SignedIn();
        var otc = new OtcCreateViewModel();
        await otc.LoadAsync();
        otc.SelectedAccessPoint = otc.AccessPoints.Single(p => p.Name == "Staff Door");

        // A lock user with no PIN is rejected with a message before any code is made.
        otc.SelectedLockUser = new LockUserRecord { Id = "x", UserId = "lu-1", Name = "No Pin" };
        await otc.GenerateOtcCommand.ExecuteAsync(null);
        Assert.StartsWith("Selected lock user is missing User ID or PIN", otc.ErrorMessage);

        // With a PIN that the test names as wrong, generating must fail. Both the generated and
        // busy flags must end up false.
        otc.SelectedLockUser = new LockUserRecord { Id = "x", UserId = "lu-1", Pin = "0000", Name = "Wrong Pin" };
        await otc.GenerateOtcCommand.ExecuteAsync(null);
        Assert.NotNull(otc.ErrorMessage);
        Assert.False(otc.HasGeneratedCode || otc.IsGenerating);
    }

    [AvaloniaFact]
    public async Task PerimeterShowsStoresZonesDevicesTakesCommandsAndFeedsActivity()
    {
        await Backend.SignedIn();
        var perimeter = new PerimeterProtectionViewModel();
        await perimeter.LoadAsync();
        Assert.Contains(perimeter.Stores, s => s.Name == "Oslo Sentrum");
        // The first zone's devices load after LoadAsync returns, so the test waits for them.
        await Until(() => perimeter.Devices.Count > 0, "devices of the first zone");

        perimeter.SelectStoreCommand.Execute(perimeter.Stores.Single(s => s.Name == "Bergen Bryggen"));
        // Selecting Bergen reloads zones and devices in the background. The wait ends once the
        // Entrance zone and its turnstile are shown.
        await Until(() => perimeter.SelectedZone?.Name == "Entrance" && perimeter.Devices.Any(d => d.Name == "Turnstile Out"), "Bergen's zone");
        var zone = perimeter.SelectedZone!;
        // Every listed device belongs to the selected zone.
        Assert.All(perimeter.Devices, d => Assert.Equal(zone.Id, d.ZoneId));

        var gate = perimeter.Devices.Single(d => d.Name == "Turnstile Out");
        // The command argument is "device id|action". Blocking sets both sides of the gate to
        // blocked and ends its loading state.
        await perimeter.DeviceCommandCommand.ExecuteAsync($"{gate.Id}|block");
        var blocked = perimeter.Devices.Single(d => d.Id == gate.Id);
        Assert.Equal(("blocked", "blocked", false), (blocked.SideAState, blocked.SideBState, blocked.IsLoading));

        // A zone command applies to every device shown for the selected zone.
        await perimeter.ZoneCommandCommand.ExecuteAsync("allow");
        Assert.All(perimeter.Devices, d => Assert.Equal(("allowed", "allowed"), (d.SideAState, d.SideBState)));

        await perimeter.RefreshAsync();
        // A refresh that keeps the same first store still reloads its zones and devices.
        await Until(() => perimeter.SelectedZone is { } z && z.StoreId == perimeter.SelectedStore?.Id
            && perimeter.Devices.Count > 0 && perimeter.Devices.All(d => d.ZoneId == z.Id), "the first store's devices");
        // The first zone is blocked straight through the API, outside the page, so the refresh
        // must bring the change in.
        var first = perimeter.SelectedZone!;
        await ApiService.Instance.SendPerimeterZoneCommandAsync(first.Id, "block");
        await perimeter.RefreshAsync();
        // The store's zones come back in the order of their last write, so the blocked zone is picked again.
        await Until(() => perimeter.Zones.Any(z => z.Id == first.Id), "the refreshed zones");
        // The zone is selected again by id so its devices load after the refresh.
        perimeter.SelectZoneCommand.Execute(perimeter.Zones.Single(z => z.Id == first.Id));
        await Until(() => perimeter.Devices.Count > 0 && perimeter.Devices.All(d => d.ZoneId == first.Id && d.SideAState == "blocked"), "the refreshed devices");
        // The zone is reopened through the API so later runs find it allowed.
        await ApiService.Instance.SendPerimeterZoneCommandAsync(first.Id, "allow");
        // The activity store filter leaves only Bergen's events, including the turnstile's.
        perimeter.ActivityStoreFilter = "Bergen Bryggen";
        Assert.All(perimeter.ActivityEvents, e => Assert.Equal("Bergen Bryggen", e.Store));
        Assert.Contains(perimeter.ActivityEvents, e => e.Device.Contains("Turnstile Out"));
        // The alarm-only filter keeps only events whose result is "Alarm", ignoring case.
        perimeter.ActivityAlarmOnly = true;
        Assert.All(perimeter.ActivityEvents, e => Assert.Equal("Alarm", e.Result, ignoreCase: true));
    }

    [AvaloniaFact]
    public async Task ModulePagesLoadTheirData()
    {
        await Backend.SignedIn();
        // Runs a page's load and returns the page, so each assert can read from the loaded page in
        // one expression.
        async Task<T> Open<T>(T page, Func<T, Task> load)
        {
            await load(page);
            return page;
        }

        var clients = await Open(new ClientsViewModel(), p => p.LoadAsync());
        Assert.NotEmpty(clients.HourlyCounts);
        // The label is the peak hour padded to two digits followed by ":00". Hour 9, for example,
        // gives "09:00".
        Assert.Equal($"{clients.PeakHour:00}:00", clients.PeakHourLabel);

        var temperature = await Open(new TemperatureViewModel(), p => p.LoadAsync());
        // After loading, the first sensor is selected.
        Assert.Same(temperature.Sensors[0], temperature.SelectedSensor);
        temperature.SelectDaysCommand.Execute("7");
        temperature.SelectDaysCommand.Execute("week");
        // The test requires seven days after both calls, so "week" must not move the selection
        // away from 7.
        Assert.Equal(7, temperature.SelectedDays);

        Assert.Contains((await Open(new ExitGatesViewModel(), p => p.LoadAsync())).Gates, g => g.Name == "Exit Gate 1");
        // The backend must list exactly three cameras.
        Assert.Equal(3, (await Open(new CctvViewModel(), p => p.LoadAsync())).Cameras.Count);
        Assert.NotEmpty((await Open(new SafesViewModel(), p => p.LoadAsync())).Safes);
        Assert.NotEmpty((await Open(new DeliveriesViewModel(), p => p.LoadAsync())).Deliveries);
        Assert.Contains((await Open(new LocksViewModel(), p => p.LoadAsync())).Locks, l => l.Name == "Staff Door");

        var suppliers = await Open(new SuppliersViewModel(), p => p.LoadAsync());
        // By default only checked-in suppliers are shown, and that is only Dahl Foods. Turning the
        // filter off shows all suppliers.
        Assert.Equal("Dahl Foods", Assert.Single(suppliers.FilteredSuppliers).Name);
        suppliers.ShowCheckedInOnly = false;
        Assert.Equal(suppliers.Suppliers.Count, suppliers.FilteredSuppliers.Count);

        var shop = await Open(new ShopViewModel(), p => p.LoadAsync());
        shop.AddToCartCommand.Execute(shop.Products[0]);
        shop.AddToCartCommand.Execute(shop.Products[0]);
        // Adding the same product twice counts two in the cart.
        Assert.Equal(2, shop.CartCount);
    }

    [AvaloniaFact]
    public void ModulePagePatchesReplaceInPlaceAddAndDelete()
    {
        // Builds an exit-gate push. A null json gives a payload with no Response body.
        static NotificationPayload Push(string action, string? id, string? json) => new()
        {
            Category = "exitGates", Action = action, EntityId = id,
            Response = json == null ? null : System.Text.Json.JsonDocument.Parse(json).RootElement,
        };
        var gates = new ExitGatesViewModel();
        // Two gates are added directly, with no server involved.
        gates.Gates.Add(new ExitGate("g-1", "One", "Oslo", "Open", 1, 0));
        gates.Gates.Add(new ExitGate("g-2", "Two", "Oslo", "Open", 2, 0));

        // The push's id "G-1" differs in case from the row's "g-1", yet the row is updated. Its
        // status and today's count take the pushed values, and its id becomes "G-1".
        Assert.True(gates.ApplyNotification(Push("updated", "G-1", """{"id":"G-1","name":"One","status":"Fault","customersToday":5}""")));
        Assert.Equal(("Fault", 5), (gates.Gates[0].Status, gates.Gates[0].CustomersToday));
        // A created push appends the new gate at the end of the list.
        Assert.True(gates.ApplyNotification(Push("created", "g-3", """{"id":"g-3","name":"Three"}""")));
        Assert.Equal("g-3", gates.Gates[2].Id);
        Assert.True(gates.ApplyNotification(Push("deleted", "g-2", null)));
        // Deleting an unknown id changes nothing and returns false.
        Assert.False(gates.ApplyNotification(Push("deleted", "g-9", null)));
        // An updated push whose body is an array is not applied and returns false.
        Assert.False(gates.ApplyNotification(Push("updated", "g-1", "[1, 2]")));
        // After the patches, the gate "g-2" is gone and the order is kept.
        Assert.Equal(["G-1", "g-3"], gates.Gates.Select(g => g.Id));
    }

    [AvaloniaFact]
    public async Task HardwareTestReportsWhatThisMachineSupports()
    {
        await Backend.SignedIn();
        var test = new HardwareTestViewModel();
        await test.LoadAsync();
        // Each expectation is taken from this machine's device services, so the test holds on
        // platforms with or without the hardware.
        var support = DeviceServiceLocator.Location.IsSupported;
        Assert.Equal(support ? "GPS available" : "GPS not supported on this platform", test.LocationStatus);
        Assert.StartsWith(DeviceServiceLocator.NfcIdCard.IsSupported ? "NFC ID Card supported" : "NFC ID Card NOT supported", test.IdCardAvailability);
        // Only the first word of the connectivity status is compared.
        Assert.Equal(DeviceServiceLocator.Sensors.GetConnectivity().IsConnected ? "Connected" : "Disconnected", test.ConnectivityStatus.Split(' ')[0]);

        await test.GetLocationCommand.ExecuteAsync(null);
        Assert.False(test.IsLocationBusy);
        // Without GPS support, a location request ends with "Location unavailable".
        if (!support) Assert.Equal("Location unavailable", test.LocationStatus);

        test.IdCardDocNumber = "L898902C3";
        // A date of birth with five digits fails the YYMMDD input check, so no read starts.
        test.IdCardDob = "90011";
        test.IdCardExpiry = "280101";
        await test.IdCardFullReadCommand.ExecuteAsync(null);
        Assert.StartsWith("Enter document number, DOB (YYMMDD), and expiry", test.IdCardFullReadStatus);
        test.IdCardDob = "900115";
        // With six digits the read is attempted. Without NFC it reports that NFC is not supported.
        await test.IdCardFullReadCommand.ExecuteAsync(null);
        if (!DeviceServiceLocator.NfcIdCard.IsSupported) Assert.Equal("FAIL: NFC ID Card not supported", test.IdCardFullReadStatus);
        Assert.False(test.IsIdCardFullReading);
    }

    [AvaloniaFact]
    public async Task KioskShowsTheDevicePageReportsPresenceResumesAndExitsAfterFiveTaps()
    {
        var user = await Backend.SignedIn();
        // A kiosk device is created as Offline with a unique name, so the presence report below
        // can be seen changing it.
        var device = (await ApiService.Instance.CreateDeviceAsync(new
        {
            deviceName = "Ops Kiosk " + Guid.NewGuid().ToString("N")[..6], deviceType = "VisitationKiosk",
            storeId = "store-oslo", deviceStatus = "Offline",
        }))!;
        try
        {
            var kiosk = new KioskViewModel(user.OrganizationId!, device.Id, device.DeviceName, KioskKind.Visitation);
            // The kiosk page is served from the same host and port as the backend the tests use.
            Assert.Equal(BackendRedirectHandler.BaseUrl!.Authority, kiosk.KioskUrl.Authority);
            // The query carries only the tenant and device ids.
            Assert.Equal($"?tenant_id={user.OrganizationId}&device_id={device.Id}", kiosk.KioskUrl.Query);
            using (var http = new HttpClient())
                Assert.Contains(device.DeviceName, await http.GetStringAsync(kiosk.KioskUrl));
            // Opening the kiosk saves kiosk state that names this device.
            Assert.Equal(device.Id, KioskStateService.Load()?.DeviceId);

            string? status = null;
            // Polls up to 200 times at 25 ms, about five seconds, for the kiosk's presence report
            // to set the device Online.
            for (var i = 0; i < 200 && status != "Online"; i++, await Task.Delay(25))
                status = (await ApiService.Instance.GetDeviceAsync(device.Id))?.DeviceStatus;
            Assert.Equal("Online", status);

            // Four taps only show progress. The fifth tap exits.
            for (var i = 0; i < 4; i++) await kiosk.RegisterTapCommand.ExecuteAsync(null);
            Assert.Equal(("4 / 5", false), (kiosk.TapFeedback, kiosk.IsExiting));
            await kiosk.RegisterTapCommand.ExecuteAsync(null);
            Assert.True(kiosk.IsExiting);
            // Exiting clears the saved kiosk state, returns to the login page, and leaves no
            // current kiosk.
            Assert.Null(KioskStateService.Load());
            var login = Assert.IsType<LoginViewModel>(Nav.CurrentPage);
            Assert.Null(KioskViewModel.Current);
            // The login page tries a silent sign-in first; once that has given up, sign in again for the other tests.
            await Task.Delay(50);
            await Until(() => !login.IsLoading, "the login page's silent attempt");
            await login.SignInCommand.ExecuteAsync(null);
        }
        finally
        {
            // Clears kiosk state even when an assert above fails, so no saved kiosk outlives this
            // test.
            KioskStateService.Clear();
        }
        Assert.True(AuthService.Instance.IsAuthenticated);
        // Once the kiosk has exited, the device is reported Offline again. The device is then
        // deleted.
        Assert.Equal("Offline", (await ApiService.Instance.GetDeviceAsync(device.Id))!.DeviceStatus);
        await ApiService.Instance.DeleteDeviceAsync(device.Id);
    }

    /// <summary>
    /// Calls only the API and touches no UI, so it uses a plain fact.
    /// </summary>
    [Fact]
    public async Task KioskPresenceLeavesAMaintenancePinAlone()
    {
        await Backend.SignedIn();
        var device = (await ApiService.Instance.CreateDeviceAsync(new
        {
            deviceName = "Ops Pinned " + Guid.NewGuid().ToString("N")[..6], deviceType = "VisitationKiosk",
            storeId = "store-oslo", deviceStatus = "Maintenance",
        }))!;

        // A presence report against a device in Maintenance returns false and leaves the status
        // unchanged.
        Assert.False(await ApiService.Instance.ReportKioskPresenceAsync(device.Id, true));
        Assert.Equal("Maintenance", (await ApiService.Instance.GetDeviceAsync(device.Id))!.DeviceStatus);
        await ApiService.Instance.UpdateDeviceStateAsync(device.Id, "Online");
        // After the device is set Online, reporting absence returns true and sets it Offline.
        Assert.True(await ApiService.Instance.ReportKioskPresenceAsync(device.Id, false));
        Assert.Equal("Offline", (await ApiService.Instance.GetDeviceAsync(device.Id))!.DeviceStatus);
        await ApiService.Instance.DeleteDeviceAsync(device.Id);
    }

    [AvaloniaFact]
    public async Task FloorplansOfAStoreAreListedOpenedAndDeletedInTwoSteps()
    {
        var user = await Backend.SignedIn();
        var floorplan = new FloorplanViewModel();
        Nav.NavigateToRoot(floorplan);
        await floorplan.LoadAsync();
        var bergen = floorplan.Stores.Single(s => s.Name == "Bergen Bryggen");
        // A new layout for Bergen with a unique name, owned by the signed-in user's organization
        // and email.
        var mine = StoreLayoutDocument.CreateNew(bergen.Id, bergen.Name, "Ops " + Guid.NewGuid().ToString("N")[..6],
            user.OrganizationId!, user.Email, DateTimeOffset.UtcNow);
        // The layout is saved straight through the API, so the page must pick it up when the store
        // is chosen.
        await ApiService.Instance.SaveStoreLayoutAsync(mine, CancellationToken.None);

        floorplan.SelectedStore = bergen;
        // Choosing a store loads its layouts in the background, so the test waits for the load
        // flag and the new row.
        await Until(() => floorplan.LayoutsLoaded && floorplan.Rows.Any(r => r.Id == mine.Id), "Bergen's floor plans");
        // The backend's existing "Shop floor" layout is listed alongside the new one.
        Assert.Contains(floorplan.Rows, r => r.Name == "Shop floor");

        var row = floorplan.Rows.Single(r => r.Id == mine.Id);
        // Opening a row opens the editor on that row's document.
        row.OpenCommand.Execute(null);
        Assert.Equal(mine.Id, Assert.IsType<FloorplanEditorViewModel>(Nav.CurrentPage).Document?.Id);
        Nav.NavigateToRoot(floorplan);
        // The New command opens the editor on a layout marked as new.
        floorplan.NewCommand.Execute(null);
        Assert.True(Assert.IsType<FloorplanEditorViewModel>(Nav.CurrentPage).IsNew);
        Nav.NavigateToRoot(floorplan);
        Assert.True(floorplan.OpenStoreViewCommand.CanExecute(null));

        // The first delete only asks for confirmation, and the bar names the layout. Cancelling
        // keeps the row.
        row.DeleteCommand.Execute(null);
        Assert.True(floorplan.IsConfirmingDelete);
        Assert.Contains(mine.Name, floorplan.DeleteBarMessage);
        floorplan.CancelDeleteCommand.Execute(null);
        Assert.False(floorplan.IsConfirmingDelete);
        Assert.Contains(row, floorplan.Rows);

        row.DeleteCommand.Execute(null);
        // Confirming deletes the layout both from the page's rows and on the server.
        await floorplan.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Null(floorplan.ErrorMessage);
        Assert.DoesNotContain(floorplan.Rows, r => r.Id == mine.Id);
        Assert.DoesNotContain((await ApiService.Instance.GetStoreLayoutsAsync(bergen.Id, CancellationToken.None)).Rows, r => r.Id == mine.Id);
        // Leaves the floor plan page as root after the test.
        Nav.NavigateToRoot(floorplan);
    }

    [AvaloniaFact]
    public async Task FloorplanEditorCreatesAPlacedDeviceByItsNameAndHandsThePageItsStrings()
    {
        await Backend.SignedIn();
        var services = new FloorplanEditorServices();
        // The strings handed to the editor page include the no-layout message key.
        Assert.Contains("FloorplanEditor_NoLayout", services.EditorStrings().Keys);
        // The catalog's device types are keyed by type name.
        var type = (await services.Catalog(CancellationToken.None)).Types["SignageDisplay"];
        var name = "Plan display " + Tag();
        // Creates a device for an editor object on the Oslo store. The test then reads the device
        // back by id to check its name.
        var created = await services.CreateDevice(new NewFloorplanDevice("obj-1", "org-nordic", "store-oslo", name, type), CancellationToken.None);
        Assert.Equal(name, (await ApiService.Instance.GetDeviceAsync(created.Id))!.DeviceName);
        await ApiService.Instance.DeleteDeviceAsync(created.Id);
    }

    [AvaloniaFact]
    public void FloorplanEditorViewSaysWhatTheStartDecisionIsOnThisMachine()
    {
        // With the fourth flag false, the decision is UnsupportedHead. The page reader here throws
        // if it is run.
        var noFactory = EmbeddedHostStart.Decide(false, false, true, false, null!, () => throw new InvalidOperationException("not read"), PageBudget.DefaultMaxBytes);
        Assert.Equal(EmbeddedUnavailableReason.UnsupportedHead, noFactory.Reason);
        // With the fourth flag true and the bundled editor page read from the app's assets, the
        // host can be created within the default page budget.
        var page = EmbeddedHostStart.Decide(false, false, true, true, null!, () =>
        {
            using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://App/Assets/floorplan-editor.html")));
            return reader.ReadToEnd();
        }, PageBudget.DefaultMaxBytes);
        Assert.True(page.CanCreate);
        // A page of 2000 'x' characters exceeds a 1000-byte budget, which gives PageTooLarge.
        Assert.Equal(EmbeddedUnavailableReason.PageTooLarge, EmbeddedHostStart.Decide(false, false, false, false, null!, () => new string('x', 2000), 1000).Reason);
        // A reader that throws FileNotFoundException gives PageAssetMissing.
        Assert.Equal(EmbeddedUnavailableReason.PageAssetMissing, EmbeddedHostStart.Decide(false, false, false, false, null!, () => throw new FileNotFoundException("gone"), 1000).Reason);

        // A new layout with no owner email, opened in the editor as new.
        var document = StoreLayoutDocument.CreateNew("store-oslo", "Oslo Sentrum", "Ops view", "org-nordic", null, DateTimeOffset.UtcNow);
        var editor = new FloorplanEditorViewModel(document, isNew: true);
        var view = new FloorplanEditorView { DataContext = editor };
        // The view is shown in a real window so its start logic runs against this machine.
        var window = new Window { Content = view };
        window.Show();
        // The host is expected to be unavailable only on Linux with no web view factory
        // registered. In that case the view's notice says the editor is not available on this
        // platform.
        var expected = OperatingSystem.IsLinux() && EmbeddedWebViewFactoryLocator.Instance is null;
        Assert.Equal(expected, editor.IsHostUnavailable);
        if (expected) Assert.Contains("not available on this platform", view.FindControl<SelectableTextBlock>("HostNoticeText")!.Text);
        window.Close();
    }
}
