using System.Text.Json;
using App.Models;
using App.Services;
using App.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;
using static App.Tests.Backend;

namespace App.Tests;

/// <summary>Tasks, tickets and alarms, through their view models against the backend stand-in.</summary>
public class AlarmsTasksTicketsTests
{
    /// <summary>
    /// Process-wide singleton, so a page pushed by one view model is what every test reads as the
    /// current page.
    /// </summary>
    static NavigationService Nav => NavigationService.Instance;
    static ApiService Api => ApiService.Instance;
    /// <summary>
    /// Local date offset days from today in the yyyy-MM-dd form that shift and due dates are
    /// compared in; Day(0) is today, Day(-3) three days back.
    /// </summary>
    static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");

    /// <summary>
    /// Polls every 25 ms for at most ms / 25 rounds (200 for the default 5000 ms), then returns one
    /// last check, so a condition met during the final delay still counts; it returns false rather
    /// than throwing, which is why callers wrap it in Assert.True.
    /// </summary>
    static async Task<bool> Until(Func<bool> done, int ms = 5000)
    {
        for (var i = 0; i < ms / 25 && !done(); i++) await Task.Delay(25);
        return done();
    }

    /// <summary>
    /// Positional record: a task with status new, priority medium and due in three days, whose id
    /// is task- plus Tag(); the null! arguments leave the other fields null.
    /// </summary>
    static TaskItem NewTask(string title) => new(
        $"task-{Tag()}", title, "", "new", "test", null!, null!, null!, null!, null!, null!,
        "medium", Day(3), DateTime.UtcNow.ToString("O"), DateTime.UtcNow.ToString("O"), null!, null!, null!, null!, null!);

    /// <summary>
    /// Creates a 08:00–12:00 shift at store-oslo through the API and returns the stored record,
    /// whose Id the shift-row ids are built from; it is recurring only when a pattern is passed.
    /// </summary>
    static Task<ShiftRecord> NewShift(string title, string date, List<string> ids, List<string> names, RecurrencePattern? every = null) =>
        Api.CreateShiftAsync(new ShiftRecord
        {
            Title = title, Date = date, StartTime = "08:00", EndTime = "12:00", StoreId = "store-oslo", StoreName = "Oslo Sentrum",
            AssignedUserIds = ids, AssignedUserNames = names, IsRecurring = every != null, Recurrence = every,
        });

    /// <summary>
    /// Reads the persisted task through the API, not the view model; null when no task has the id,
    /// and SingleOrDefault throws if more than one does.
    /// </summary>
    static async Task<TaskItem?> StoredTask(string id) => (await Api.GetTaskItemsAsync())!.SingleOrDefault(t => t.Id == id);

    // ── Tasks ──

    [AvaloniaFact]
    public async Task TaskListShowsStoredTasksThenTodaysShiftsOfTheSignedInUser()
    {
        // The shift below is assigned by user id, while later tests assign by email or by name
        // only.
        var me = await Backend.SignedIn();
        var tag = Tag();
        var shift = await NewShift("Shift " + tag, Day(0), [me.UserId], ["Anna Berg"]);
        try
        {
            var list = new TasksViewModel();
            await list.LoadAsync();

            Assert.Contains(list.Tasks, t => t.Id == "task-1" && !t.IsVirtualShiftTask);
            // A shift that does not repeat gives one row with id shift-task- plus the shift id,
            // titled with its hours and described by its store name.
            var row = Assert.Single(list.Tasks, t => t.Id == "shift-task-" + shift.Id);
            Assert.True(row.IsVirtualShiftTask);
            Assert.Equal($"Shift {tag} (08:00–12:00)", row.Title);
            Assert.Equal("Oslo Sentrum", row.Description);
            // Shift rows are placed after the stored tasks, so this row's index is past that of
            // the last non-virtual task.
            Assert.True(list.Tasks.IndexOf(row) > list.Tasks.ToList().FindLastIndex(t => !t.IsVirtualShiftTask));
            // Ola's seed shift of today is not Anna's.
            Assert.DoesNotContain(list.Tasks, t => t.Id == "shift-task-shift-1700000000000-a1b2c3d");
            Assert.Null(list.ErrorMessage);
        }
        finally { await Api.DeleteShiftAsync(shift.Id); }
    }

    [AvaloniaFact]
    public async Task TaskCreatedFromTheFormCyclesItsStatusAndIsDeleted()
    {
        var me = await Backend.SignedIn();
        var title = "Check the fire doors " + Tag();
        var list = new TasksViewModel();
        // The list must be the navigation root for NavigateToCreateCommand to push the form onto
        // Nav.
        Nav.NavigateToRoot(list);
        await list.LoadAsync();

        list.NavigateToCreateCommand.Execute(null);
        var form = Assert.IsType<TaskCreateViewModel>(Nav.CurrentPage);
        form.TaskTitle = title;
        form.TaskCategory = "safety";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.True(form.Created);
        await list.LoadAsync();
        var id = list.Tasks.Single(t => t.Title == title).Id;
        // The form assigns the new task to the signed-in user's email.
        Assert.Equal(me.Email, list.Tasks.Single(t => t.Id == id).AssignedTo);

        // Each toggle moves one step round the cycle new → active → resolved → closed → new, and
        // both the list row and the stored task follow it.
        foreach (var next in new[] { "active", "resolved", "closed", "new" })
        {
            await list.ToggleTaskStatusCommand.ExecuteAsync(list.Tasks.Single(t => t.Id == id));
            Assert.Equal(next, list.Tasks.Single(t => t.Id == id).Status);
            Assert.Equal(next, (await StoredTask(id))!.Status);
        }

        await list.DeleteTaskCommand.ExecuteAsync(list.Tasks.Single(t => t.Id == id));
        Assert.DoesNotContain(list.Tasks, t => t.Id == id);
        Assert.Null(await StoredTask(id));
    }

    [AvaloniaFact]
    public async Task TaskDetailSavesStatusAndEditsAndRecordsTheTransition()
    {
        await Backend.SignedIn();
        var task = NewTask("Replace the till roll " + Tag());
        await Api.CreateTaskItemAsync(task);
        try
        {
            var list = new TasksViewModel();
            Nav.NavigateToRoot(list);
            await list.LoadAsync();
            list.SelectTaskCommand.Execute(list.Tasks.Single(t => t.Id == task.Id));
            var detail = Assert.IsType<TaskDetailViewModel>(Nav.CurrentPage);
            // The assignee choices load in the background after the page opens, so the test waits
            // for Ola Hansen to appear before picking him.
            Assert.True(await Until(() => detail.AvailableUsers.Any(u => u.DisplayName == "Ola Hansen")));

            detail.SetStatusCommand.Execute("active");
            // Setting the status adds an event without a save command; the wait is for two events,
            // the last being the new → active move checked below.
            Assert.True(await Until(() => detail.Events.Count == 2));
            var ola = detail.AvailableUsers.First(u => u.DisplayName == "Ola Hansen");
            detail.SelectedAssignee = ola;
            detail.EditTitle = task.Title + " twice";
            // Title and assignee edits are written by auto-save; FlushAsync forces the pending
            // save now so the stored task can be read straight after.
            await detail.AutoSave.FlushAsync();

            Assert.True(detail.IsActive);
            Assert.False(detail.HasUnsavedEdits);
            var stored = (await StoredTask(task.Id))!;
            Assert.Equal("active", stored.Status);
            Assert.Equal(task.Title + " twice", stored.Title);
            // The assignee is stored by email, or by user id when the user has no email.
            Assert.Equal(ola.Email ?? ola.UserId, stored.AssignedTo);
            Assert.Equal("Ola Hansen", stored.AssignedToName);
            Assert.Equal(2, stored.Events.Count);
            var moved = stored.Events[^1];
            Assert.Equal(("new", "active", "Anna Berg"), (moved.FromStatus, moved.ToStatus, moved.UserName));
        }
        finally { await Api.DeleteTaskItemAsync(task.Id); }
    }

    [AvaloniaFact]
    public async Task ShiftRowBecomesAStoredTaskOnlyWhenAdded()
    {
        var me = await Backend.SignedIn();
        // Assigned only by email, with no names, and not repeating, so the row id is the shift id
        // with no date suffix.
        var shift = await NewShift("Close the store " + Tag(), Day(1), [me.Email], []);
        var id = "shift-task-" + shift.Id;
        try
        {
            var list = new TasksViewModel();
            Nav.NavigateToRoot(list);
            await list.LoadAsync();
            list.SelectTaskCommand.Execute(list.Tasks.Single(t => t.Id == id));
            var detail = Assert.IsType<TaskDetailViewModel>(Nav.CurrentPage);
            Assert.True(detail.IsVirtual);
            Assert.True(detail.IsShiftTask);

            // A preview writes nothing: no auto-save, and adding it needs a title.
            detail.SetStatusCommand.Execute("active");
            // A title of only whitespace counts as missing.
            detail.EditTitle = " ";
            await detail.AddToTasksCommand.ExecuteAsync(null);
            Assert.Equal("Title is required.", detail.CreateError);
            Assert.Null(await StoredTask(id));

            detail.EditTitle = "Close the store";
            await detail.AddToTasksCommand.ExecuteAsync(null);
            Assert.False(detail.IsVirtual);
            Assert.Null(detail.CreateError);
            var stored = (await StoredTask(id))!;
            // The added task keeps the status chosen in the preview and takes the shift's date as
            // its due date.
            Assert.Equal(("Close the store", "active", Day(1)), (stored.Title, stored.Status, stored.DueDate));
            var opened = Assert.Single(stored.Events);
            // Adding writes one event, opening from no status to active.
            Assert.Equal((null, "active"), (opened.FromStatus, opened.ToStatus));

            // The stored task hides its shift row.
            await list.LoadAsync();
            Assert.False(Assert.Single(list.Tasks, t => t.Id == id).IsVirtualShiftTask);
        }
        finally
        {
            await Api.DeleteTaskItemAsync(id);
            await Api.DeleteShiftAsync(shift.Id);
        }
    }

    [AvaloniaFact]
    public async Task ShiftRowsExpandRecurrenceInsideTodayAndTheNextTwoDaysAndMatchByName()
    {
        await Backend.SignedIn();
        var tag = Tag();
        // Assigned by name alone, in lower case, so the row must come from a case-insensitive name
        // match; starting three days back, the daily series is expected only on today and the next
        // two days.
        var daily = await NewShift("Daily " + tag, Day(-3), [], ["anna berg"],
            new RecurrencePattern { Type = "daily", Interval = 1 });
        // Three days out, so outside the window; the shift after it belongs to someone else, and
        // neither may give a row.
        var later = await NewShift("Later " + tag, Day(3), [], ["Anna Berg"]);
        var other = await NewShift("Other " + tag, Day(0), ["someone-else"], ["Someone Else"]);
        try
        {
            // Filtering on the tag keeps out rows from seed data and other tests.
            var rows = (await ShiftTaskService.GetVirtualShiftTasksAsync()).Where(t => t.Title.Contains(tag)).ToList();

            // Repeating shifts get the occurrence date appended to the row id, one row a day in
            // order.
            Assert.Equal([$"shift-task-{daily.Id}-{Day(0)}", $"shift-task-{daily.Id}-{Day(1)}", $"shift-task-{daily.Id}-{Day(2)}"],
                rows.Select(t => t.Id));
            Assert.All(rows, t => Assert.Equal(daily.Id, t.SourceShiftId));
            Assert.Equal([Day(0), Day(1), Day(2)], rows.Select(t => t.DueDate));
        }
        finally
        {
            foreach (var s in new[] { daily, later, other }) await Api.DeleteShiftAsync(s.Id);
        }

        // Over a year old with no end: a daily series, and a weekly one on today's and tomorrow's weekdays.
        var old = await NewShift("Old " + Tag(), Day(-400), [], ["anna berg"], new RecurrencePattern { Type = "daily", Interval = 1 });
        // A weekly series on today's and tomorrow's weekdays: within the three-day window it
        // should give rows on just those two days.
        var days = await NewShift("Days " + Tag(), Day(-400), [], ["anna berg"], new RecurrencePattern
            { Type = "weekly", Interval = 1, DaysOfWeek = [(int)DateTime.Today.DayOfWeek, (int)DateTime.Today.AddDays(1).DayOfWeek] });
        try
        {
            var all = await ShiftTaskService.GetVirtualShiftTasksAsync();
            // A daily series begun 400 days ago with no end still gives exactly the three window
            // days.
            Assert.Equal([Day(0), Day(1), Day(2)], all.Where(t => t.SourceShiftId == old.Id).Select(t => t.DueDate));
            Assert.Equal([Day(0), Day(1)], all.Where(t => t.SourceShiftId == days.Id).Select(t => t.DueDate));
        }
        finally
        {
            foreach (var s in new[] { old, days }) await Api.DeleteShiftAsync(s.Id);
        }
    }

    [AvaloniaFact]
    public async Task TaskListTakesServerPushesByIdAndIgnoresBodiesWithoutOne()
    {
        await Backend.SignedIn();
        var list = new TasksViewModel();
        await list.LoadAsync();
        var count = list.Tasks.Count;
        var first = list.Tasks[0];
        JsonElement Body(object o) => JsonSerializer.SerializeToElement(o);

        // The pushed id is upper-cased, so an update must match ids case-insensitively; it
        // overwrites title and status of the row and returns true.
        Assert.True(list.ApplyNotification(new NotificationPayload
            { Action = "updated", Response = Body(new { id = first.Id.ToUpperInvariant(), title = "Renamed", status = "closed" }) }));
        Assert.Equal(("Renamed", "closed"), (list.Tasks[0].Title, list.Tasks[0].Status));
        // A body with no id changes nothing and returns false.
        Assert.False(list.ApplyNotification(new NotificationPayload { Action = "created", Response = Body(new { title = "No id" }) }));
        // A created push is appended at the end of the list.
        Assert.True(list.ApplyNotification(new NotificationPayload { Action = "created", Response = Body(new { id = "pushed-" + Tag(), title = "Pushed" }) }));
        Assert.Equal("Pushed", list.Tasks[^1].Title);
        // Action Deleted is capitalised and matched anyway; the id comes from EntityId, and a
        // second delete of the same id finds nothing and returns false.
        Assert.True(list.ApplyNotification(new NotificationPayload { Action = "Deleted", EntityId = first.Id }));
        Assert.False(list.ApplyNotification(new NotificationPayload { Action = "deleted", EntityId = first.Id }));
        // One row was added and one removed, so the count is back where it started.
        Assert.Equal(count, list.Tasks.Count);
    }

    // ── Tickets ──

    [AvaloniaFact]
    public async Task TicketCreatedFromTheFormListsFirstAndIsDeletedAfterConfirming()
    {
        await Backend.SignedIn();
        var title = "Freezer door seal torn " + Tag();
        var list = new TicketsViewModel();
        Nav.NavigateToRoot(list);
        await list.LoadAsync();

        list.NavigateToCreateCommand.Execute(null);
        var form = Assert.IsType<TicketCreateViewModel>(Nav.CurrentPage);
        // The store list is loaded explicitly before a store can be picked.
        await form.LoadDropdownsAsync();
        form.SelectedStore = form.Stores.Single(s => s.Id == "store-oslo");
        // Zones load only after a store is picked, asynchronously, so the test waits for them.
        Assert.True(await Until(() => form.Zones.Count > 0));
        form.SelectedZone = form.Zones.Single(z => z.Id == "zone-oslo-back");
        // Picking a zone narrows the devices to those in it.
        Assert.All(form.Devices, d => Assert.Equal("zone-oslo-back", d.ZoneId));
        form.SelectedDevice = form.Devices.Single(d => d.Id == "dev-temp-01");
        form.TicketTitle = title;
        form.Priority = "Critical";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.True(form.Created);
        await list.LoadAsync();
        // The new ticket is listed first.
        Assert.Equal(title, list.FilteredTickets[0].Title);
        var ticket = list.FilteredTickets[0];
        // New tickets start in state New, keeping the store, zone, device and priority picked in
        // the form.
        Assert.Equal(("New", "store-oslo", "zone-oslo-back", "dev-temp-01", "Critical"),
            (ticket.State, ticket.StoreId, ticket.ZoneId, ticket.DeviceId, ticket.Priority));

        // Asking only opens the confirmation with a prompt naming the ticket; nothing is deleted
        // until it is confirmed.
        list.AskDeleteTicketCommand.Execute(ticket);
        Assert.True(list.IsConfirmingDeleteTicket);
        Assert.Contains(title, list.DeleteTicketPrompt);
        await list.ConfirmDeleteTicketCommand.ExecuteAsync(null);

        Assert.False(list.IsConfirmingDeleteTicket);
        Assert.DoesNotContain(list.FilteredTickets, t => t.Id == ticket.Id);
        Assert.DoesNotContain(await Api.GetTicketsAsync(), t => t.Id == ticket.Id);
    }

    /// <summary>
    /// Positional record with a null id, so the server assigns the number; the ticket sits in
    /// store-bergen on zone-bergen-floor against dev-sign-02.
    /// </summary>
    static Task<TicketItem> NewTicket(string title, string state = "New") => Api.CreateTicketAsync(new TicketItem(
        null, title, "test", state, "", "store-bergen", "zone-bergen-floor", "dev-sign-02", "", "", "", "", "", "",
        "", "", "Low", null!, null!, null!, null!));

    /// <summary>
    /// Opens the detail the way a user does, from the list, checks the page title, then awaits
    /// LoadDetailsAsync so the names and lists are filled before the caller reads them.
    /// </summary>
    static async Task<TicketDetailViewModel> OpenTicket(int id)
    {
        var list = new TicketsViewModel();
        Nav.NavigateToRoot(list);
        await list.LoadAsync();
        list.SelectTicketCommand.Execute(list.FilteredTickets.Single(t => t.Id == id));
        var detail = Assert.IsType<TicketDetailViewModel>(Nav.CurrentPage);
        Assert.Equal("Ticket Detail", Nav.CurrentTitle);
        await detail.LoadDetailsAsync();
        return detail;
    }

    [AvaloniaFact]
    public async Task TicketDetailShowsWhereItBelongsChangesStateAndKeepsCommentsAndFiles()
    {
        await Backend.SignedIn();
        var created = await NewTicket("Menu board flickers " + Tag());
        var id = created.Id!.Value;
        try
        {
            var detail = await OpenTicket(id);
            // The organisation, store, zone and device names are looked up from the ticket's ids.
            Assert.Equal(("Nordic Retail AS", "Bergen Bryggen", "Shop Floor", "Menu Board"),
                (detail.OrganizationName, detail.StoreName, detail.ZoneName, detail.DeviceName));
            Assert.Equal("Digital Signage Display", detail.ResolvedProduct);

            await detail.ChangeTicketStateCommand.ExecuteAsync("Resolved");
            Assert.True(detail.IsResolved);
            var stored = (await Api.GetTicketAsync(id))!;
            Assert.Equal("Resolved", stored.State);
            // Moving to Resolved also stamps a resolved date on the stored ticket.
            Assert.False(string.IsNullOrEmpty(stored.ResolvedDate));

            // Surrounding spaces are trimmed from the comment and the box is cleared after
            // posting.
            detail.NewCommentText = "  Cable replaced  ";
            await detail.PostCommentCommand.ExecuteAsync(null);
            Assert.Equal("", detail.NewCommentText);
            var bytes = "invoice 42"u8.ToArray();
            await detail.UploadAttachmentAsync("invoice.txt", bytes);

            // A freshly opened page proves the comment and file were stored, not only kept in
            // memory.
            var again = await OpenTicket(id);
            var comment = Assert.Single(again.Comments);
            Assert.Equal(("Cable replaced", "Anna Berg"), (comment.Text, comment.CreatedBy));
            var file = Assert.Single(again.Attachments);
            Assert.Equal(("invoice.txt", bytes.Length), (file.FileName, (int)file.Length));
            var path = await again.DownloadAttachmentAsync(file);
            // Download writes the file to a local path whose bytes match what was uploaded.
            Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
            Assert.Null(again.ErrorMessage);
        }
        finally { await Api.DeleteTicketAsync(id); }
    }

    [AvaloniaFact]
    public async Task TicketDetailIgnoresUnknownStatesAndKeepsItsStateWhenTheServerFails()
    {
        await Backend.SignedIn();
        var created = await NewTicket("Door bell silent " + Tag());
        var detail = await OpenTicket(created.Id!.Value);

        // Neither value is a state the detail accepts, so the stored ticket stays New.
        await detail.ChangeTicketStateCommand.ExecuteAsync("active");
        await detail.ChangeTicketStateCommand.ExecuteAsync("Reopened");
        Assert.Equal("New", (await Api.GetTicketAsync(created.Id.Value))!.State);

        // Deleting the ticket under the open page makes the next server call fail.
        await Api.DeleteTicketAsync(created.Id.Value);
        await detail.ChangeTicketStateCommand.ExecuteAsync("Closed");
        // On failure the page keeps its old state and shows an error instead.
        Assert.True(detail.IsNew);
        Assert.False(string.IsNullOrEmpty(detail.StatusUpdateError));

        detail.AskDeleteTicketCommand.Execute(null);
        // A failed delete leaves the confirmation open with its error message.
        await detail.ConfirmDeleteTicketCommand.ExecuteAsync(null);
        Assert.True(detail.IsConfirmingDeleteTicket);
        Assert.Equal("Could not delete ticket.", detail.DeleteTicketError);
    }

    /// <summary>
    /// Subscribes before LoadAsync because the pins arrive after the load returns; TrySetResult
    /// tolerates the event firing more than once, and the wait gives up after ten seconds.
    /// </summary>
    static async Task<TicketsViewModel> LoadMap()
    {
        var list = new TicketsViewModel();
        Nav.NavigateToRoot(list);
        var pinned = new TaskCompletionSource();
        list.MapPinsUpdated += () => pinned.TrySetResult();
        await list.LoadAsync();
        await pinned.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return list;
    }

    [AvaloniaFact]
    public async Task TicketMapPinsEachStoreAtItsGazetteerPlaceColouredByItsWorstTicket()
    {
        await Backend.SignedIn();
        var list = await LoadMap();
        var tickets = await Api.GetTicketsAsync();

        var oslo = list.MapPins.Single(p => p.StoreId == "store-oslo");
        // The store's pin sits at its gazetteer place with a count of all its tickets.
        Assert.Equal((59.9133, 10.7389), (oslo.Latitude, oslo.Longitude));
        Assert.Equal(tickets.Count(t => t.StoreId == "store-oslo"), oslo.TicketCount);
        // The colour expected for a store whose worst ticket is urgent; compare the no-ticket
        // colour below.
        Assert.Equal("#EF4444", oslo.PinColor);
        var bergen = list.MapPins.Single(p => p.StoreId == "store-bergen");
        Assert.Equal((60.3975, 5.3236), (bergen.Latitude, bergen.Longitude));
        // A push that reloads the page while its map still loads leaves one pin a store.
        var (loads, reloaded) = (0, new TaskCompletionSource());
        // Counts only updates from here on, so two updates mean both refreshes have finished their
        // maps.
        list.MapPinsUpdated += () => { if (++loads == 2) reloaded.TrySetResult(); };
        // Two refreshes run at once, racing their map loads.
        await Task.WhenAll(list.RefreshAsync(), list.RefreshAsync());
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(list.MapPins, p => p.StoreId == "store-oslo");

        // Tapping a pin opens that store's most urgent ticket.
        list.NavigateToStoreTicket("store-oslo");
        var opened = Assert.IsType<TicketDetailViewModel>(Nav.CurrentPage);
        Assert.Equal("store-oslo", opened.Ticket.StoreId);
        // The ticket opened is one of the store's highest-priority ones.
        Assert.Contains(opened.Ticket.Priority, new[] { "High", "Critical" });
        Assert.Null(list.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task TicketMapFallsBackToTheCityAndATapOnAStoreWithoutTicketsOpensTheStore()
    {
        var me = await Backend.SignedIn();
        // A new store with no tickets, whose address the gazetteer is not expected to place.
        var store = await Api.CreateStoreAsync(me.OrganizationId, new Store(
            $"store-{Tag()}", me.OrganizationId, "Trondheim Test", "Nowhere Street 9", false, true,
            new StoreWorkingHours(), "7999", "Trondheim", "Norway"));
        try
        {
            var list = await LoadMap();
            var pin = list.MapPins.Single(p => p.StoreId == store.Id);
            // With its street not found, the pin falls back to the city's coordinates.
            Assert.Equal((63.4305, 10.3951), (pin.Latitude, pin.Longitude));
            // A store with no tickets gets the no-ticket colour and a count of zero.
            Assert.Equal(("#22C55E", 0, false), (pin.PinColor, pin.TicketCount, pin.HasTickets));

            list.NavigateToStoreTicket(store.Id);
            // With no ticket to show, tapping the store opens the store's edit page.
            Assert.IsType<StoreEditViewModel>(Nav.CurrentPage);
        }
        finally { await Api.DeleteStoreAsync(me.OrganizationId, store.Id); }
    }

    // ── Alarms ──

    static Alarm NewAlarm(string name, string code, string priority = "High") => new(
        $"alarm-{Tag()}", name, "test alarm", priority, "Active", DateTime.UtcNow.ToString("O"), code,
        StoreId: "store-oslo", ZoneId: "zone-oslo-back", DeviceId: "dev-temp-01");

    [AvaloniaFact]
    public async Task AlarmCreatedFromTheFormIsActiveThenResolvedThenDeleted()
    {
        await Backend.SignedIn();
        var name = "Freezer warm " + Tag();
        var list = new AlarmsViewModel();
        Nav.NavigateToRoot(list);
        await list.LoadAsync();

        // The command pushes the form before its loading finishes, so the form is read first and
        // the command awaited after, leaving the stores loaded.
        var opening = list.NavigateToCreateCommand.ExecuteAsync(null);
        var form = Assert.IsType<AlarmCreateViewModel>(Nav.CurrentPage);
        await opening;
        // A device picked without a zone goes when the store changes.
        form.SelectedStore = form.Stores.Single(s => s.Id == "store-oslo");
        form.SelectedDevice = form.Devices.Single(d => d.Id == "dev-temp-01");
        form.SelectedStore = form.Stores.Single(s => s.Id == "store-bergen");
        // The device was picked without a zone, so changing store clears it.
        Assert.Null(form.SelectedDevice);
        form.SelectedZone = form.Zones.Single(z => z.Id == "zone-bergen-entrance");
        form.SelectedDevice = form.Devices.Single(d => d.Id == "dev-lock-02");
        form.Name = name;
        form.Message = "Above -16 °C";
        form.Priority = "Critical";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.True(form.Created);
        await list.LoadAsync();
        var alarm = list.ActiveAlarms.Single(a => a.Name == name);
        Assert.Equal(("Critical", "store-bergen", "zone-bergen-entrance", "dev-lock-02"),
            (alarm.Priority, alarm.StoreId, alarm.ZoneId, alarm.DeviceId));
        // After the push the alarm is looked up in the list again, so the resolve below acts on
        // the entry the list now holds.
        await Backend.PushOf("created", alarm.Id);
        alarm = list.ActiveAlarms.Single(a => a.Id == alarm.Id);

        // Resolving drops the alarm from the active list and stores it as resolved by the
        // signed-in user.
        await list.ResolveAlarmCommand.ExecuteAsync(alarm);
        Assert.DoesNotContain(list.ActiveAlarms, a => a.Id == alarm.Id);
        var stored = (await Api.GetAlarmItemsAsync())!.Single(a => a.Id == alarm.Id);
        Assert.Equal(("Resolved", "Anna Berg"), (stored.Status, stored.ResolvedByName));
        // The activeOnly query leaves out resolved alarms.
        Assert.DoesNotContain(await Api.GetAlarmItemsAsync(activeOnly: true) ?? [], a => a.Id == alarm.Id);

        await list.DeleteAlarmCommand.ExecuteAsync(stored);
        Assert.DoesNotContain(await Api.GetAlarmItemsAsync() ?? [], a => a.Id == alarm.Id);
    }

    [AvaloniaFact]
    public async Task AllAlarmsPageOnTheServerByPriorityStatusAndSearchAndLoadMore()
    {
        await Backend.SignedIn();
        var code = "PAGE-" + Tag();
        // 51 alarms sharing one code; indices divisible by three (0, 3, …, 48) are High, 17 in
        // all, and the other 34 are Low.
        var made = Enumerable.Range(0, 51).Select(i => NewAlarm($"Paged {i}", code, i % 3 == 0 ? "High" : "Low")).ToList();
        foreach (var a in made) await Api.CreateAlarmAsync(a);
        try
        {
            var list = new AlarmsViewModel();
            Nav.NavigateToRoot(list);
            await list.LoadAsync();
            // The search is given with spaces and in lower case, so it must be trimmed and matched
            // without case.
            list.SearchText = " " + code.ToLowerInvariant() + " ";
            list.ActiveTab = 1;
            // Switching to tab 1 loads AllAlarms from the server; the first page holds 50 and
            // reports more.
            Assert.True(await Until(() => list.AllAlarms.Count == 50 && !list.IsLoading));
            Assert.True(list.HasMore);
            Assert.Equal("50+ results", list.ResultCounterText);

            // Loading more appends the one remaining alarm, and the 51 ids match those created.
            await list.LoadMoreCommand.ExecuteAsync(null);
            Assert.Equal(51, list.AllAlarms.Count);
            Assert.Equal(made.Select(a => a.Id).Order(), list.AllAlarms.Select(a => a.Id).Order());
            Assert.Equal("51 results", list.ResultCounterText);

            list.SelectedPriorityFilter = "High";
            // Changing the priority filter reloads from the server, leaving the 17 High alarms.
            Assert.True(await Until(() => list.AllAlarms.Count == 17 && !list.IsLoading));
            Assert.All(list.AllAlarms, a => Assert.Equal("High", a.Priority));
            list.SelectedStatusFilter = "Resolved";
            // None of the 17 is resolved, so adding the status filter gives an empty page.
            Assert.True(await Until(() => list.AllAlarms.Count == 0 && !list.IsLoading));
            Assert.Equal("0 results", list.ResultCounterText);
        }
        finally
        {
            foreach (var a in made) await Api.DeleteAlarmAsync(a.Id);
        }
    }

    [AvaloniaFact]
    public async Task AlarmDetailNamesItsPlaceResolvesOnceAndDeletes()
    {
        await Backend.SignedIn();
        var alarm = NewAlarm("Probe drift " + Tag(), "TEMP_DRIFT");
        await Api.CreateAlarmAsync(alarm);
        var list = new AlarmsViewModel();
        Nav.NavigateToRoot(list);
        await list.LoadAsync();

        list.SelectAlarmCommand.Execute(list.ActiveAlarms.Single(a => a.Id == alarm.Id));
        var detail = Assert.IsType<AlarmDetailViewModel>(Nav.CurrentPage);
        // The store, zone and device names load after the page opens; the wait is on the device
        // name.
        Assert.True(await Until(() => detail.DeviceName == "Cold Room Sensor"));
        Assert.Equal(("Oslo Sentrum", "Back Room"), (detail.StoreName, detail.ZoneName));

        await detail.ResolveAlarmCommand.ExecuteAsync(null);
        Assert.True(detail.IsResolved);
        var resolvedAt = (await Api.GetAlarmItemsAsync())!.Single(a => a.Id == alarm.Id).ResolvedAt;
        Assert.Equal(detail.ResolvedAt, resolvedAt);
        // Resolving a second time leaves the stored ResolvedAt unchanged.
        await detail.ResolveAlarmCommand.ExecuteAsync(null);
        Assert.Equal(resolvedAt, (await Api.GetAlarmItemsAsync())!.Single(a => a.Id == alarm.Id).ResolvedAt);

        await detail.DeleteAlarmCommand.ExecuteAsync(null);
        Assert.Null(detail.ErrorMessage);
        Assert.DoesNotContain(await Api.GetAlarmItemsAsync() ?? [], a => a.Id == alarm.Id);
    }

    [AvaloniaFact]
    public async Task CreateFormsRefuseMissingRequiredFieldsWithoutWriting()
    {
        await Backend.SignedIn();
        var alarms = new AlarmsViewModel();
        Nav.NavigateToRoot(alarms);
        var opening = alarms.NavigateToCreateCommand.ExecuteAsync(null);
        var alarm = Assert.IsType<AlarmCreateViewModel>(Nav.CurrentPage);
        await opening;
        // The name is checked before the message, so each save reports the first field missing.
        await alarm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Alarm name is required.", alarm.ErrorMessage);
        alarm.Name = "Only a name " + Tag();
        await alarm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Message is required.", alarm.ErrorMessage);
        Assert.False(alarm.Created);
        Assert.DoesNotContain(await Api.GetAlarmItemsAsync() ?? [], a => a.Name == alarm.Name);

        // A title of only spaces is refused as missing, and nothing is created.
        var task = new TaskCreateViewModel { TaskTitle = "   " };
        await task.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Title is required.", false), (task.ErrorMessage, task.Created));

        var ticket = new TicketCreateViewModel { TicketTitle = "" };
        await ticket.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Title is required.", false), (ticket.ErrorMessage, ticket.Created));
    }
}
