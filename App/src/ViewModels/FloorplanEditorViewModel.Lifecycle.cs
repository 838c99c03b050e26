using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Embedded;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// Attaching the editor, handing the catalogue, the devices and the zones over, and detaching it again.
/// </summary>
public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    /// <summary>Starts one attach and clears what the previous one left.</summary>
    private void StartFlow()
    {
        // The previous attach is cancelled before its token source is replaced, so two flows never
        // hold live tokens at once.
        CancelFlow();
        CancellationTokenSource flowCts = new();
        _flowCts        = flowCts;
        _retryable      = false;
        IsStarting      = true;
        _flowTask       = RunAttachFlowAsync(_attachGeneration, flowCts.Token);
    }

    /// <summary>Stops the current attach.</summary>
    private void CancelFlow()
    {
        // The field is cleared before cancelling, so nothing triggered by the cancellation still
        // sees this flow as current.
        CancellationTokenSource? flow = _flowCts;
        _flowCts = null;
        // Cancel throws on a source that was already disposed, and that case is ignored so
        // stopping stays quiet.
        try { flow?.Cancel(); } catch (ObjectDisposedException) { }
        CancelStore();
    }

    /// <summary>Clears what the previous attach attempt collected, so the next one starts empty.</summary>
    private void ResetNotices()
    {
        _catalogNotices = [];
        _pageWarnings   = [];
        _storeNotices   = [];
        _deviceNotices  = [];
        // Composing again clears the shown text right away, not only on the next warning.
        ComposeWarnings();
    }

    /// <summary>
    /// Composes the summary and the detail of the warnings from the catalogue notices, the page warnings, the
    /// store notices and the device notices.
    /// </summary>
    private void ComposeWarnings()
    {
        List<string> summary  = [];
        List<string> detail   = [];

        foreach (Notice notice in _catalogNotices)
        {
            summary.Add(notice.Summary);
            detail .Add(notice.Detail);
        }
        foreach (PageLine warning in _pageWarnings)
        {
            string line = warning.Display;
            summary.Add(line);
            detail .Add(line);
        }
        foreach (Notice notice in _storeNotices)
        {
            summary.Add(notice.Summary);
            detail .Add(notice.Detail);
        }
        foreach (string notice in _deviceNotices)
        {
            summary.Add(notice);
            detail .Add(notice);
        }

        // An empty list gives null rather than an empty string.
        _warningsSummary = summary.Count == 0 ? null : string.Join(Environment.NewLine, summary);
        _warningsFull    = detail .Count == 0 ? null : string.Join(Environment.NewLine, detail);
        // The detail cannot stay open once there is no detail to show.
        if (!HasWarningsDetail) { IsWarningsDetailOpen = false; }

        ShowWarnings();
        RaiseDerived();
    }

    /// <summary>Shows the summary or the detail, whichever is currently chosen.</summary>
    private void ShowWarnings()
    {
        // The detail is shown only when it is open and exists. Otherwise the summary is shown.
        WarningsText = IsWarningsDetailOpen && HasWarningsDetail ? _warningsFull : _warningsSummary;
        OnPropertyChanged(nameof(HasWarningsDetail));
        OnPropertyChanged(nameof(WarningsDetailToggleText));
    }

    /// <summary>
    /// Ends the current attach: the flow stops, polling and live updates end, the bridge is detached and the
    /// state goes back to its start.
    /// </summary>
    /// <param name="state">The host state to record.</param>
    private void EndAttach(EmbeddedHostState state)
    {
        // Bumping the generation first makes every await still pending in the running flow see
        // itself as stale, so it returns without writing over the state reset below.
        _attachGeneration++;

        CancelFlow();
        _retryable       = false;
        _attachedRunner  = null;

        _hostState   = state;
        _layoutLoaded = false;
        _contentLoaded = false;
        _storeLoaded   = false;
        _storeSentToPage = false;

        StopPolling();
        UnsubscribeLive();
        _bridge.Detach();

        IsStarting = false;

        // TrySetResult lets repeated detaches complete without throwing.
        _hostSettled.TrySetResult(true);

        RefreshState();
    }

    /// <summary>Whether a detach clears the view seams: only when the host detached and the view is not in the visual tree.</summary>
    internal static bool ClearsViewSeams(EmbeddedHostState state, bool viewInTree)
        => state == EmbeddedHostState.Detached && !viewInTree;

    /// <summary>The latest attach flow. For tests.</summary>
    internal Task WhenFlowSettledAsync() => _flowTask;

    /// <summary>The latest leave. For tests.</summary>
    internal Task WhenLeaveSettledAsync() => _leaveTask;

    /// <summary>The latest reconfiguration. For tests.</summary>
    internal Task WhenReconfiguredAsync() => _reconfigureTask;

    /// <summary>
    /// Waits for the bridge, configures the editor, reads the store, the catalogue, the devices and the zones,
    /// hands them to the editor and starts polling.
    /// </summary>
    private async Task RunAttachFlowAsync(int generation, CancellationToken flowToken)
    {
        using CancellationTokenSource storeReads = CancellationTokenSource.CreateLinkedTokenSource(flowToken);

        try
        {
            BridgeStatus status = await _bridge.WhenSettledAsync();
            if (Stale(generation))
            {
                return;
            }
            // When the bridge is not ready, starting just ends without an error message.
            if (status != BridgeStatus.Ready)
            {
                IsStarting = false;
                RefreshState();
                return;
            }

            BridgeResult configured = await _bridge.ConfigureAsync(
                _services.Theme(), _services.EditorStrings(), _services.Language());
            if (Stale(generation))
            {
                return;
            }
            if (!configured.IsOk)
            {
                Fail(F("Floorplan_Editor_Error_Configure", Describe(configured)));
                return;
            }

            // The store reads start without being awaited, so they run alongside the catalogue and
            // device reads. They are tied to storeReads, which the finally block cancels, so they
            // never outlive this flow.
            StoreReads store = ReadStoreContext(generation, storeReads.Token);
            StartUpReads? reads = await ReadCatalogAndDevicesAsync(generation, flowToken);
            if (reads is null)
            {
                return;                                            // cancelled or replaced mid attach
            }

            HandOverResult handOver = await HandOverAsync(generation, flowToken, reads);
            if (handOver.Stale)
            {
                return;                                            // replaced by a newer attach
            }
            if (handOver.Stop is { } refusedCatalog)
            {
                Fail(refusedCatalog, retryable: true);
                return;
            }

            List<PageLine> contentWarnings = [];
            if (HasLayoutRecord)
            {
                if (!await LoadFloorplanAsync(generation, contentWarnings))
                {
                    return;
                }

                _contentLoaded = true;
            }

            StoreHandOver? handed = await HandOverStoreAsync(generation, storeReads.Token, store, _planDraft, contentWarnings);
            if (handed is null)
            {
                return;                                            // replaced by a newer attach
            }

            // Only a store-only editor stops on a store problem. In every other mode the attach
            // goes on. The draft handed back, when there is one, is kept.
            if (IsStoreOnly && handed.Problem is { } mapError)
            {
                _planDraft = handed.Draft ?? _planDraft;
                Fail(F("Floorplan_Editor_Error_StoreUnavailable", mapError), retryable: true);
                return;
            }

            AdoptHandOver(reads, handOver);
            AdoptStore(handed);
            _pageWarnings = contentWarnings;
            ComposeWarnings();

            // This read is not cancelled by the flow. The stale check after it discards the answer
            // of a replaced attach.
            BridgeResult<EditorSnapshot?> snapshot = await _bridge.GetStateAsync(CancellationToken.None);
            if (Stale(generation))
            {
                return;
            }
            if (snapshot.IsOk && snapshot.Value is { } initial)
            {
                ApplySnapshot(initial);
            }

            _discardedDraftRev = -1;
            _layoutLoaded      = true;
            IsStarting         = false;
            StartPolling();
            RefreshState();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(LogTag, "The editor start-up failed", ex);
            // Only the attempt that failed may report it; a newer attach owns the state by now.
            if (!Stale(generation))
            {
                Fail(F("Floorplan_Editor_Error_Start", ex.Message));
            }
        }
        finally
        {
            // This also ends store reads still running after a successful handover or a failure.
            storeReads.Cancel();
        }
    }

    /// <summary>Whether a newer attach, a detach or the disposal replaced this one.</summary>
    private bool Stale(int generation) => _disposed || generation != _attachGeneration;

    /// <summary>Stops the attach with a message.</summary>
    private void Fail(string message, bool retryable = false)
    {
        ErrorMessage = message;
        _loadFailed  = true;
        _retryable   = retryable;
        IsStarting   = false;

        RefreshState();
    }

    /// <summary>
    /// Reads the device catalogue, the devices and the zones of the store at the same time, each under its own
    /// time limit. Returns <c>null</c> when the attach was cancelled or replaced.
    /// </summary>
    private async Task<StartUpReads?> ReadCatalogAndDevicesAsync(int generation, CancellationToken flowToken)
    {
        // All three reads start before any await, so they run at the same time. Awaiting them in
        // turn below still waits for all three. The zones share the device timeout.
        Task<ReadResult<FloorplanCatalogResult>> catalogRead = ReadAsync(
            _services.Catalog, _services.CatalogTimeout, flowToken, generation, "The device catalog");
        Task<ReadResult<FloorplanDeviceList>> devicesRead = ReadAsync(
            ct => _services.Devices(_store.StoreId, ct), _services.DevicesTimeout, flowToken, generation, "The devices of the store");
        Task<ReadResult<IReadOnlyList<ZoneInfo>>> zonesRead = ReadAsync(
            async ct =>
            {
                IReadOnlyList<ZoneInfo> raw = await _services.Zones(_store.OrganizationId, _store.StoreId, ct);

                // Checked against the store before the list reaches the editor.
                return FloorplanZoneService.Validate(raw, _store.OrganizationId, _store.StoreId);
            }, _services.DevicesTimeout, flowToken, generation, "The zones of the store");

        // A counter rather than a flag, because an abandoned attach may still be reading when a
        // newer one starts. The flag stays set until the last running read set finishes.
        IsReadingCatalog = Interlocked.Increment(ref _catalogReadsRunning) > 0;
        ReadResult<FloorplanCatalogResult> catalog;
        ReadResult<FloorplanDeviceList> devices;
        ReadResult<IReadOnlyList<ZoneInfo>> zones;
        try
        {
            catalog = await catalogRead;
            devices = await devicesRead;
            zones = await zonesRead;
        }
        finally { IsReadingCatalog = Interlocked.Decrement(ref _catalogReadsRunning) > 0; }

        // A cancellation in any one read drops the whole result, since the attach was cancelled or
        // replaced.
        if (catalog.Cancelled || devices.Cancelled || zones.Cancelled || Stale(generation))
        {
            return null;
        }
        if (catalog.Value is { } read)
        {
            LogCatalog(read);
        }
        if (devices.Value is { } listed && listed.Skipped > 0)
        {
            AppLog.Instance.Warn(LogTag, $"{listed.Skipped} devices in Device Manager have no id or no device type and cannot be placed on a floor plan.");
        }

        return new StartUpReads(
            catalog.Value, catalog.Problem, devices.Value, devices.Problem,
            zones.Value, zones.Problem);
    }

    /// <summary>
    /// Runs one read under its own timeout and turns the outcome into an answer, a reason to show, or a
    /// cancelled attempt.
    /// </summary>
    private async Task<ReadResult<T>> ReadAsync<T>(
        Func<CancellationToken, Task<T>> read, TimeSpan timeout,
        CancellationToken flowToken, int generation, string what)
        where T : class
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(flowToken);
        // The limit is linked to the flow, so either a cancelled flow or the timeout ends the
        // read.
        limit.CancelAfter(timeout);

        Task<T>? task = null;
        try
        {
            task = read(limit.Token);
            // WaitAsync ends the wait at the limit even when the read ignores its token. The read
            // keeps running and is handed to Abandon.
            T value = await task.WaitAsync(limit.Token);
            return new ReadResult<T>(value, null, false);
        }
        catch (OperationCanceledException) when (flowToken.IsCancellationRequested)
        {
            Abandon(task);
            return new ReadResult<T>(null, null, true);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested)
        {
            // The limit belongs to this one read, so running out of it is a timeout.
            Abandon(task);
            if (Stale(generation))
            {
                // A replaced attempt reports a cancellation, so nothing is logged or shown for it.
                return new ReadResult<T>(null, null, true);
            }
            AppLog.Instance.Warn(LogTag, what + " did not answer in time");
            return new ReadResult<T>(null, L("Floorplan_Editor_Reason_Timeout"), false);
        }
        catch (Exception ex)
        {
            if (Stale(generation))
            {
                return new ReadResult<T>(null, null, true);
            }
            AppLog.Instance.Error(LogTag, what + " could not be loaded", ex);
            // The exception message becomes the reason shown to the user.
            return new ReadResult<T>(null, ex.Message, false);
        }
    }

    /// <summary>Writes the refused and the unplaceable device types of the catalogue to the log.</summary>
    private static void LogCatalog(FloorplanCatalogResult catalog)
    {
        foreach (FloorplanRejection rejection in catalog.Rejected)
        {
            AppLog.Instance.Warn(LogTag, "Device type " + rejection.DeviceType + " is not offered: " + rejection.Reason);
        }
        // At most five types are named in the log. With 8 unplaceable, five are listed followed by
        // "; ...".
        if (catalog.Unplaceable.Count > 0)
        {
            AppLog.Instance.Info(LogTag, $"{catalog.Unplaceable.Count} catalog device types cannot be placed on a floor plan: " +
                string.Join("; ", catalog.Unplaceable.Take(5).Select(u => u.DeviceType + ": " + u.Reason)) +
                (catalog.Unplaceable.Count > 5 ? "; ..." : ""));
        }
    }

    /// <summary>Stops waiting for a read, so its eventual failure is observed instead of being left unobserved.</summary>
    private static void Abandon(Task? read)
        => read?.ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Gives the editor the catalogue, then the devices, then the zones, and returns the notices raised along
    /// the way.
    /// </summary>
    private async Task<HandOverResult> HandOverAsync(
        int generation, CancellationToken flowToken, StartUpReads reads)
    {
        List<Notice> notices      = [];
        FloorplanCatalogResult? catalog = reads.Catalog;
        int takenByPage           = 0;

        string? catalogProblem = reads.CatalogProblem;
        if (catalogProblem is not null)
        {
            notices.Add(ReasonNotice("Floorplan_Editor_Notice_CatalogUnreachable", catalogProblem));
        }

        if (catalog is not null)
        {
            // The position is taken now, right after the unreachable notice, and the notice is
            // inserted later. Its wording depends on how many assets the page registered, which is
            // only known after registering.
            int emptyCatalogAt = catalog.VisibleCount == 0 && catalog.Rejected.Count == 0
                ? notices.Count
                : -1;

            List<(string DeviceType, string Reason)> pageProblems = [];
            // This becomes false when the none-usable notice already lists the refused types, so
            // they are not listed a second time below.
            bool listRefused                = true;

            if (catalog.Assets.Count > 0)
            {
                BridgeResult<RegisterReport> attempted = await _bridge.RegisterAssetsAsync(catalog.Assets, flowToken);
                if (Stale(generation))
                {
                    return HandOverResult.Replaced;
                }
                if (!attempted.IsOk)
                {
                    DiscardCatalog();
                    return HandOverResult.Stopped(F("Floorplan_Editor_Error_Start", Describe(attempted)));
                }

                // A missing report is treated as nothing registered and nothing refused.
                RegisterReport report = attempted.Value ?? new RegisterReport(0, [], 0);

                takenByPage = report.Registered;

                AssetWait state = await WaitForAssetsAsync(generation, flowToken);
                if (state.Stale)
                {
                    return HandOverResult.Replaced;
                }
                if (state.Stop is { } unverifiable)
                {
                    return HandOverResult.Stopped(unverifiable);
                }

                // The assets the page reports as failed once it settled, limited to those of this catalogue.
                List<RejectedAsset> renamed = [.. state.Snapshot!.AssetsFailed.Where(
                    f => catalog.Assets.Any(a => IsReported(a.Id, f.Id)))];
                pageProblems.AddRange(report.Rejected.Concat(renamed)
                    .Select(r => (DeviceType: r.Id, r.Error)));

                List<string> unusable = [.. report.Rejected.Concat(renamed).Select(item => item.Id)];
                // Hidden assets never count as installable.
                int installable       = catalog.Assets.Count(asset =>
                    !asset.Hidden && !unusable.Any(id => IsReported(asset.Id, id)));
                // Visible types exist but none can be installed, so the catalogue is withdrawn and
                // a single notice replaces the separate lists. With 5 problems the summary lists 3
                // plus a "more" note, while the detail lists up to MostListed.
                if (catalog.VisibleCount > 0 && installable == 0)
                {
                    List<(string DeviceType, string Reason)> allProblems = [.. catalog.Rejected.Select(r => (r.DeviceType, r.Reason)), .. pageProblems];
                    DiscardCatalog();

                    string summary = F("Floorplan_Editor_Notice_NoneUsable", allProblems.Count, ListProblems(allProblems, 3));
                    notices.Add(allProblems.Count > 3
                        ? new Notice(summary, F("Floorplan_Editor_Notice_NoneUsable", allProblems.Count, ListProblems(allProblems, MostListed)))
                        : summary);
                    foreach ((string deviceType, string reason) in pageProblems)
                    {
                        AppLog.Instance.Warn(LogTag, "The editor could not load device type " + deviceType + ": " + reason);
                    }
                    // These are already logged and named in the notice above, so they are cleared
                    // to avoid a second log entry and notice.
                    pageProblems.Clear();
                    listRefused = false;
                }
            }

            if (emptyCatalogAt >= 0)
            {
                notices.Insert(emptyCatalogAt, takenByPage > 0
                    ? L("Floorplan_Editor_Notice_CatalogEmpty")
                    : L("Floorplan_Editor_Notice_CatalogEmptyNoTypes"));
            }

            if (listRefused && catalog.Rejected.Count > 0)
            {
                notices.Add(ListNotice("Floorplan_Editor_Warning_DevicesRejected",
                    [.. catalog.Rejected.Select(r => (r.DeviceType, r.Reason))]));
            }
            if (pageProblems.Count > 0)
            {
                foreach ((string deviceType, string reason) in pageProblems)
                {
                    AppLog.Instance.Warn(LogTag, "The editor could not load device type " + deviceType + ": " + reason);
                }
                notices.Add(ListNotice("Floorplan_Editor_Warning_DevicesFailed", pageProblems));
            }

            if (catalog.SkippedDocuments > 0)
            {
                notices.Add(F("Floorplan_Editor_Warning_CatalogSkipped", catalog.SkippedDocuments));
            }
        }

        // The device list is always registered, even when the read failed, in which case an empty
        // list is passed.
        IReadOnlyList<FloorplanDevice> devices = reads.Devices?.Devices ?? [];
        BridgeResult<DeviceRegisterReport?> registered = await _bridge.RegisterDevicesAsync(
            devices, _services.CanCreateDevices(), flowToken);
        if (Stale(generation))
        {
            return HandOverResult.Replaced;
        }

        string? devicesProblem = reads.DevicesProblem;
        if (!registered.IsOk)
        {
            AppLog.Instance.Warn(LogTag, "The editor did not take the device list: " + Describe(registered));
            // A failed read takes precedence over the registration error as the reason shown.
            devicesProblem ??= Describe(registered);
        }

        if (devicesProblem is not null)
        {
            notices.Add(ReasonNotice("Floorplan_Editor_Notice_DevicesUnreadable", devicesProblem));
        }
        else
        {
            // The cut and refused-device notices are only added when the devices were read and
            // taken.
            FloorplanDeviceList? listedDevices = reads.Devices;
            if (listedDevices is { Cut: true })
            {
                notices.Add(F("Floorplan_Editor_Warning_DevicesCut", listedDevices.Devices.Count, listedDevices.Total));
            }

            IReadOnlyList<RejectedDevice> stillMissing = registered.Value?.Rejected ?? [];
            if (stillMissing.Count > 0)
            {
                foreach (RejectedDevice device in stillMissing)
                {
                    AppLog.Instance.Warn(LogTag, "The editor could not use device " + device.Id + ": " + device.Error);
                }
                notices.Add(ListNotice("Floorplan_Editor_Warning_DeviceListRejected",
                    [.. stillMissing.Select(d => (d.Id, d.Error))]));
            }
        }

        // The third argument to RegisterZonesAsync tells whether the zones were actually read. On
        // a failed read an empty array goes over with false.
        FloorplanZone[] zones = [.. (reads.Zones ?? []).Select(z => new FloorplanZone(z.Id, z.Name))];
        BridgeResult<int> zonesRegistered = await _bridge.RegisterZonesAsync(
            zones, _services.CanCreateZones(), reads.Zones is not null, flowToken);
        if (Stale(generation))
        {
            return HandOverResult.Replaced;
        }
        if (reads.ZonesProblem is { } zonesProblem)
        {
            notices.Add(ReasonNotice("Floorplan_Editor_ZoneReadError", zonesProblem));
        }
        // A read failure and a registration failure can both add a notice under the same key.
        if (!zonesRegistered.IsOk)
        {
            notices.Add(ReasonNotice("Floorplan_Editor_ZoneReadError", Describe(zonesRegistered)));
        }

        return new HandOverResult(false, null, notices, takenByPage);
    }

    /// <summary>
    /// Whether an asset id matches an id the page reported. A reported id of at least
    /// <see cref="ShortenedIdLength"/> characters is taken as a possibly shortened prefix; a shorter one must match exactly.
    /// </summary>
    private static bool IsReported(string assetId, string reportedId)
        => reportedId.Length >= ShortenedIdLength
            ? assetId.StartsWith(reportedId, StringComparison.Ordinal)
            : string.Equals(assetId, reportedId, StringComparison.Ordinal);

    /// <summary>
    /// Keeps what the handover brought: the catalogue, the device namer and the catalogue notices.
    /// </summary>
    private void AdoptHandOver(StartUpReads reads, HandOverResult result)
    {
        if (reads.Catalog is not null)
        {
            _catalog       = reads.Catalog;
            // Device notices are only cleared when a new catalogue arrives. Without one the
            // previous catalogue and its notices stay.
            _deviceNotices = [];
        }

        if (reads.Devices is { } listed)
        {
            // The namer is only replaced when the devices were read. Otherwise the previous one
            // stays.
            _namer = new FloorplanDeviceNamer(listed.StoreCounts, listed.StoreNames);
        }

        _catalogNotices = result.Notices;
    }

    /// <summary>
    /// Polls the editor until no asset is pending any more, within <see cref="FloorplanEditorServices.AssetWaitTimeout"/>.
    /// The catalogue is discarded when the wait runs out.
    /// </summary>
    private async Task<AssetWait> WaitForAssetsAsync(
        int generation, CancellationToken flowToken)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(flowToken);
        limit.CancelAfter(_services.AssetWaitTimeout);

        while (true)
        {
            BridgeResult<EditorSnapshot?> result = await _bridge.GetStateAsync(limit.Token);
            // Staleness is checked before the answer is used, so a replaced attach never reports a
            // wait failure.
            if (Stale(generation) || flowToken.IsCancellationRequested)
            {
                return new AssetWait(true, null, null);
            }

            if (!result.IsOk || result.Value is null)
            {
                // By this point the flow is not cancelled, so a cancelled limit can only mean the
                // wait ran out.
                bool timedOut = limit.IsCancellationRequested;
                if (timedOut)
                {
                    DiscardCatalog();
                }
                return new AssetWait(false, timedOut
                    ? L("Floorplan_Editor_Error_AssetsPending")
                    : F("Floorplan_Editor_Error_Start", Describe(result)), null);
            }
            if (result.Value.AssetsPending == 0)
            {
                return new AssetWait(false, null, result.Value);
            }

            try
            {
                // The delay observes the limit, so running out while waiting between polls also
                // ends the wait.
                await Task.Delay(_services.AssetPollInterval, limit.Token);
            }
            catch (OperationCanceledException)
            {
                if (Stale(generation) || flowToken.IsCancellationRequested)
                {
                    return new AssetWait(true, null, null);
                }
                DiscardCatalog();
                return new AssetWait(false, L("Floorplan_Editor_Error_AssetsPending"), null);
            }
        }
    }

    /// <summary>Withdraws the catalogue.</summary>
    private void DiscardCatalog()
    {
        _services.DiscardCatalog();
    }

    private static string ListProblems(IReadOnlyList<(string, string)> problems, int max)
    {
        string listed = string.Join("; ", problems.Take(max).Select(p => p.Item1 + ": " + p.Item2));
        // With 5 problems and max 3, three are listed, then a "more" note counting 2.
        return problems.Count <= max ? listed : listed + "; " + F("Floorplan_Editor_Warning_ListMore", problems.Count - max);
    }

    private static string ListNames(IReadOnlyList<(string, string)> problems, int max)
    {
        // Same cut-off as ListProblems, naming only the first element of each pair.
        string listed = string.Join("; ", problems.Take(max).Select(p => p.Item1));
        return problems.Count <= max ? listed : listed + "; " + F("Floorplan_Editor_Warning_ListMore", problems.Count - max);
    }
}
