/*
 * Gives the floorplan editor page its store context: the saved store plan and the store's other
 * floor plans, handed to the embedded editor next to the open layout. It also guards leaving the
 * page against unsaved edits, deletes the layout, re-configures the editor when the theme or
 * language changes, and saves the store-plan part. ReadStoreContext starts two reads,
 * HandOverStoreAsync awaits them and loads the result into the page, and AdoptStore applies the
 * outcome. HoldLeave, ResolveLeaveAsync, Discard and KeepEditing share _wantedLeave,
 * _pendingLeave, _leaveAfterBusy and _checking. Results from an older attach generation or a
 * cancelled token are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Embedded;
using App.Services.Floorplan;
using App.Themes;

namespace App.ViewModels;

public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    public FloorplanStoreRef StoreRef => _store;

    public bool HasLayoutRecord => _document != null;

    public bool IsStoreOnly => _document == null;

    public bool IsNameVisible => HasLayoutRecord;

    public bool ShowsLoadingStrip => IsStarting || IsLoadingStore;

    /// <summary>
    /// Retry is offered only while a store error is shown, the layout has loaded, no other load,
    /// save, export or delete is running, and a usable bridge has an attached runner.
    /// RetryStoreAsync checks it again before it starts.
    /// </summary>
    public bool CanRetryStore => StoreError != null && !_disposed && !_deleted
                                 && _layoutLoaded && !IsStarting && !IsLoadingStore
                                 && !IsRefreshingCatalog && !IsSaving && !IsExporting
                                 && !IsDeleting && BridgeUsable && _attachedRunner != null;

    /// <summary>
    /// True while a kept plan draft still waits to reach the page, or while the store plan was
    /// edited before the store finished loading.
    /// </summary>
    private bool PinsWaitForStore => _planDraft != null || (StorePlanDirty && !_storeLoaded);

    /// <summary>
    /// A blank store name falls back to the store id, as in StoreViewTitle below.
    /// </summary>
    private string StoreDisplayName =>
        string.IsNullOrWhiteSpace(_store.StoreName) ? _store.StoreId : _store.StoreName;

    public string StoreContext => F("Floorplan_Editor_Store", StoreDisplayName);

    private static string StoreViewTitle(FloorplanStoreRef store) =>
        F("Floorplan_Editor_Title_StoreView",
            string.IsNullOrWhiteSpace(store.StoreName) ? store.StoreId : store.StoreName);

    /// The page follows the theme and language (the scripts re-apply those on "Configure").
    private void SubscribeLive()
    {
        // The flag makes repeated calls add the handlers only once and lets UnsubscribeLive remove
        // them only if they were added.
        if (_liveSubscriptions)
        {
            return;
        }

        _liveSubscriptions = true;
        Localizer.Instance.LanguageChanged += OnLanguageChanged;
        ThemeManager.Instance.PropertyChanged += OnThemeChanged;
    }

    private void UnsubscribeLive()
    {
        if (!_liveSubscriptions)
        {
            return;
        }

        _liveSubscriptions = false;
        Localizer.Instance.LanguageChanged -= OnLanguageChanged;
        ThemeManager.Instance.PropertyChanged -= OnThemeChanged;
    }

    internal bool IsListeningForChanges => _liveSubscriptions;

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // StoreContext is computed from localized text, so bound views are told to read it again.
        OnPropertyChanged(nameof(StoreContext));
        HostTexts = BuildHostTexts();
        RefreshState();
        // The task is stored but not awaited here. ReconfigureAsync catches and logs its own
        // exceptions.
        _reconfigureTask = ReconfigureAsync();
    }

    internal void OnThemeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to other ThemeManager properties do not re-configure the editor.
        if (e.PropertyName != nameof(ThemeManager.CurrentTheme))
        {
            return;
        }

        _reconfigureTask = ReconfigureAsync();
    }

    private async Task ReconfigureAsync()
    {
        try
        {
            // After dispose, or while the bridge cannot be used, the call is skipped.
            if (_disposed || !BridgeUsable)
            {
                return;
            }

            var result = await _bridge.ConfigureAsync(
                _services.Theme(), _services.EditorStrings(), _services.Language());
            // A configure failure is shown on the page unless the page was disposed while the call
            // ran.
            if (!result.IsOk && !_disposed)
            {
                ErrorMessage = F("Floorplan_Editor_Error_Configure", Describe(result));
            }
        }
        catch (Exception ex)
        {
            // The handlers above start this task without awaiting it, so exceptions are logged
            // here.
            AppLog.Instance.Error(LogTag, "Re-configuring the editor failed", ex);
        }
    }

    internal void HandleOrganizationChanged()
    {
        // The flags are checked before posting so an already handled switch, or a disposed page,
        // posts nothing. The flag itself is set on the UI thread inside the action.
        if (_disposed || _orgChanged)
        {
            return;
        }

        OnUi(() =>
        {
            _orgChanged = true;
            CancelDevicePhase();
            AppLog.Instance.Info(LogTag,
                $"Organization changed (generation {_organizationGeneration} -> {_services.OrganizationGeneration()}): saving is off for this page.");
            RefreshState();
        });
    }

    internal void HandleSessionEnded()
    {
        if (_disposed || _signedOut)
        {
            return;
        }

        OnUi(() =>
        {
            _signedOut = true;
            CancelDevicePhase();
            RefreshState();
        });
    }

    private static void OnUi(Action action)
    {
        // Already on the UI thread the action runs at once. Otherwise it is posted and the caller
        // does not wait for it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    /// True while an organization switch is being watched for on this instance.
    internal bool IsListeningForOrganization => _authEvents.IsHooked;

    public void Dispose()
    {
        // Dispose can be called more than once; later calls do nothing.
        if (_disposed)
        {
            return;
        }

        // Flows, device work and polling are stopped first. Then the theme, language, auth and
        // bridge handlers are removed, so no late event touches a disposed page.
        _disposed = true;
        CancelFlow();
        CancelDevicePhase();
        StopPolling();
        UnsubscribeLive();
        _authEvents.Unhook();
        _bridge.StatusChanged -= OnBridgeStatusChanged;
        _bridge.SnapshotChanged -= OnBridgeSnapshotChanged;
        // Releases a leave check still waiting for the host to settle.
        _hostSettled.TrySetResult(true);
    }

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult (for example in Dispose) does not run
    /// ResolveLeaveAsync's continuation inline on the caller's stack.
    /// </summary>
    private static TaskCompletionSource<bool> NewSettled() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The two-step confirmation is reset either way; the click has completed, so
        // a failure has to be reported rather than swallowed.
        IsConfirmingDelete = false;

        // There is nothing to delete for a new layout that was never saved, for the store-only
        // view, after a delete, or while one is running.
        if (_deleted || _isNew || IsDeleting || _disposed || _document == null)
        {
            return;
        }

        // While a save or export runs, the click is ignored without a message.
        if (IsSaving || IsExporting)
        {
            return;
        }

        ErrorMessage = null;
        // A signed-out session gets its own message. An organization switch or mismatch both use
        // the org-changed text.
        if (_signedOut || _orgChanged || OrganizationMismatch)
        {
            ErrorMessage = L(_signedOut
                ? "Floorplan_Editor_Save_SignedOut"
                : "Floorplan_Editor_Save_OrgChanged");
            return;
        }

        // Id and name are read before the await, so the failure message and the callback use the
        // record as it was when clicked.
        var id = _document.Id;
        var name = _document.Name;
        IsDeleting = true;
        var succeeded = false;
        try
        {
            // The token is None, so leaving the page does not cancel a delete that has started.
            await _services.Delete(id, CancellationToken.None);
            succeeded = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates to the command.
            AppLog.Instance.Error(LogTag, $"Deleting layout {id} failed", ex);
            ErrorMessage = DescribeFailure("Floorplan_Editor_Error_DeleteFailed", name, ex);
            return;
        }
        finally
        {
            IsDeleting = false;
            // Only a failed delete re-runs a leave postponed by HoldLeave. The success path below
            // carries the postponed leave out directly.
            if (!succeeded)
            {
                ResumeLeaveAfterBusy();
            }
        }

        _deleted = true;
        // Marked before the callback is awaited: the delete has finished on the server,
        // so there is nothing left to protect, and a stale condition would let a second
        // click go out with the same id.
        PageDirty = false;
        RefreshState();

        // After a successful delete the record is gone, so a postponed leave is carried out
        // without asking about unsaved changes.
        _leaveAfterBusy = false;
        if (_wantedLeave is { } postponedLeave)
        {
            _wantedLeave = null;
            DoLeave(postponedLeave);
        }

        // The deleted callback is optional.
        if (_onDeleted == null)
        {
            return;
        }

        try
        {
            // A failing callback is logged and shown, but the delete itself stays done.
            await _onDeleted(id);
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(LogTag, "The deleted callback failed", ex);
            ErrorMessage = F("Floorplan_Editor_Error_SavedCallback", ex.Message);
        }
    }

    /// Called before leaving the page. false means the leave is not held here;
    /// otherwise it waits for the unsaved-changes check, which lets it through or
    /// asks whether to discard.
    public bool HoldLeave(Action leave)
    {
        ArgumentNullException.ThrowIfNull(leave);

        // False lets the caller leave at once: while DoLeave is running its own leave, after a
        // delete, or after dispose.
        if (_leaving || _deleted || _disposed)
        {
            return false;
        }

        // The newest leave is always recorded, so every later step carries out the latest
        // navigation.
        _wantedLeave = leave;

        // While the discard question is already showing, this leave replaces the one Discard will
        // run.
        if (IsConfirmingDiscard)
        {
            _pendingLeave = leave;
            return true;
        }

        // A running save or delete holds the leave. ResumeLeaveAfterBusy, or the delete success
        // path, picks it up afterwards.
        if (IsSaving || IsDeleting)
        {
            _leaveAfterBusy = true;
            return true;
        }

        if (_checking)
        {
            // the running check picks up the new leave.
            return true;
        }

        // The check runs without being awaited. Its result either leaves or shows the discard
        // question.
        _leaveTask = ResolveLeaveAsync();
        return true;
    }

    /// A save or delete that failed while a leave is waiting: the confirmation the
    /// user saw in between refers to the earlier state (or is past), so the guard is
    /// asked again — and says whatever the new state requires.
    private void ResumeLeaveAfterBusy()
    {
        // Nothing is postponed unless HoldLeave set the flag during a save or delete.
        if (!_leaveAfterBusy)
        {
            return;
        }

        _leaveAfterBusy = false;
        // A check already running, or a leave cleared meanwhile, needs no new check.
        if (_checking || _wantedLeave == null)
        {
            return;
        }

        _leaveTask = ResolveLeaveAsync();
    }

    /// <summary>
    /// A cached draft counts only if it is newer than the last discarded revision. With
    /// _discardedDraftRev 5, a draft of rev 5 is not pending and one of rev 6 is.
    /// </summary>
    private bool DraftPending =>
        _bridge.LastDraft is { } cached && cached.Rev > _discardedDraftRev;

    private async Task ResolveLeaveAsync()
    {
        // While _checking is true, HoldLeave only records further leaves, and this check picks up
        // the latest one.
        _checking = true;
        RaiseDerived();
        try
        {
            var settleFailed = false;
            // While the embedded host is still being created, the check waits for it to settle, up
            // to HostSettleTimeout in total.
            if (_hostState == EmbeddedHostState.Creating)
            {
                using var settleCts = new CancellationTokenSource(_services.HostSettleTimeout);
                try
                {
                    while (_hostState == EmbeddedHostState.Creating && !_disposed)
                    {
                        // The current completion source is captured. If it was replaced or the
                        // state changed, the loop looks at the state again. If the same source
                        // completed while the host is still Creating (as Dispose does), the settle
                        // counts as failed.
                        var waiting = _hostSettled;
                        await waiting.Task.WaitAsync(settleCts.Token);
                        if (!ReferenceEquals(waiting, _hostSettled) || _hostState != EmbeddedHostState.Creating)
                        {
                            continue; // settled or replaced: check the state again
                        }

                        settleFailed = true;
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A timeout while waiting also counts as a failed settle.
                    settleFailed = true;
                }
            }

            bool? dirty = null;
            var checkFailed = settleFailed;
            // The page is asked only when content has loaded, the bridge is usable and the host
            // exists. LeaveCheckTimeout bounds that one call.
            if (!settleFailed && (_layoutLoaded || _contentLoaded) && BridgeUsable && _hostState == EmbeddedHostState.Created)
            {
                using var checkCts = new CancellationTokenSource(_services.LeaveCheckTimeout);
                var state = await _bridge.GetStateAsync(checkCts.Token);
                if (state.IsOk && state.Value is { } current)
                {
                    ApplySnapshot(current);
                    // The page is dirty if it says so, or if it holds no layout but a cached draft
                    // newer than the last discard exists.
                    dirty = current.Dirty || (!current.HasLayout && DraftPending);
                }
                else
                {
                    checkFailed = true;
                    // A failed query falls back to the last snapshot and draft, and marks the
                    // check as failed.
                    dirty = _bridge.LastSnapshot?.Dirty == true || DraftPending;
                }
            }

            // The published session snapshot stands in only when the driver had
            // nothing to say (host never attached, page bootstrap not finished).
            dirty ??= _bridge.LastSnapshot?.Dirty == true || DraftPending;

            // Name edits and a plan draft still waiting for the store also need the question.
            var needsAsk = dirty.Value || NameDirty || _planDraft != null;
            // When KeepEditing or Discard cleared the wanted leave during the await, nothing more
            // is done.
            if (_wantedLeave is not { } leave)
            {
                return;
            }

            // Known unsaved edits take precedence: the plain question is asked even if part of the
            // check failed. The failed-check variant is used only when nothing is known to be
            // dirty.
            if (needsAsk)
            {
                AskDiscard(leave, checkFailed: false);
            }
            else if (checkFailed)
            {
                AskDiscard(leave, checkFailed: true);
            }
            else
            {
                // Nothing is unsaved and the check succeeded, so the page is left without asking.
                _wantedLeave = null;
                DoLeave(leave);
            }
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(LogTag, "The unsaved-changes check failed", ex);
            // An unexpected error never lets the page go silently. It asks with the failed-check
            // variant.
            if (_wantedLeave is { } uncheckedLeave)
            {
                AskDiscard(uncheckedLeave, checkFailed: true);
            }
        }
        finally
        {
            _checking = false;
            RaiseDerived();
        }
    }

    private void AskDiscard(Action leave, bool checkFailed)
    {
        _pendingLeave = leave;
        IsCheckFailed = checkFailed;
        IsConfirmingDiscard = true;
    }

    private void DoLeave(Action leave)
    {
        // While the leave action runs, HoldLeave returns false, so a navigation it triggers is not
        // held again. The flag is reset even if the action throws.
        _leaving = true;
        try
        {
            leave();
        }
        finally
        {
            _leaving = false;
        }
    }

    [RelayCommand]
    private void Discard()
    {
        // The leave the question was asked for, else the latest one wanted.
        var leave = _pendingLeave ?? _wantedLeave;
        _pendingLeave = null;
        _wantedLeave = null;
        // Drafts and snapshots up to the latest revision seen count as discarded.
        _discardedDraftRev = Math.Max(
            _discardedDraftRev,
            Math.Max(_bridge.LastDraft?.Rev ?? -1, _bridge.LastSnapshot?.Rev ?? -1));
        // Records whether a leave follows this discard.
        _discardPending = leave != null;
        _planDraft = null;
        PageDirty = false;
        LayoutDirty = false;
        StorePlanDirty = false;
        // The name reverts to the record's name, or to empty in the store-only view.
        Name = _document?.Name ?? "";
        RefreshState();
        IsCheckFailed = false;
        IsConfirmingDiscard = false;

        if (leave != null)
        {
            DoLeave(leave);
        }
    }

    [RelayCommand]
    private void KeepEditing()
    {
        IsConfirmingDiscard = false;
        IsCheckFailed = false;
        _pendingLeave = null;
        // Lets a later navigation ask again; otherwise it would be silently dropped.
        _wantedLeave = null;
    }

    /// <summary>
    /// Both reads are started here and run side by side. Each is bounded by StoreContextTimeout and
    /// tagged with the generation and a label. HandOverStoreAsync awaits them.
    /// </summary>
    private StoreReads ReadStoreContext(int generation, CancellationToken token) =>
        new(
            ReadAsync<StorePlanRead>(
                ct => _services.StorePlan(_store.OrganizationId, _store.StoreId, ct),
                _services.StoreContextTimeout, token, generation, "The store plan"),
            ReadAsync<StoreLayoutList>(
                ct => _services.StoreLayouts(_store.OrganizationId, _store.StoreId, ct),
                _services.StoreContextTimeout, token, generation, "The floor plans of the store"));

    private async Task<StoreHandOver?> HandOverStoreAsync(
        int generation, CancellationToken token, StoreReads reads, Draft? draft, List<PageLine>? warnings)
    {
        // kept is the plan draft returned on failure, so AdoptStore can keep it. It becomes null
        // once the page already holds the store.
        var kept = draft;

        StoreHandOver HandOverUnavailable(string problem) =>
            new(problem, null, Array.Empty<Notice>(), kept);

        // A counter keeps IsLoadingStore true while any load is running. A retry and this call
        // make it 2, and it only drops to false when both have decremented to 0.
        IsLoadingStore = Interlocked.Increment(ref _storeLoadsRunning) > 0;
        try
        {
            var plan = await reads.Plan;
            var layouts = await reads.Layouts;
            // Null means the result is dropped silently: a read was cancelled or a newer attach
            // generation started.
            if (plan.Cancelled || layouts.Cancelled || Stale(generation))
            {
                return null;
            }

            // A plan read problem is reported before a layouts read problem.
            if (plan.Problem is { } planProblem)
            {
                return HandOverUnavailable(planProblem);
            }

            if (layouts.Problem is { } layoutsProblem)
            {
                return HandOverUnavailable(layoutsProblem);
            }

            var list = layouts.Value;
            // The open layout is left out of the other plans by its id.
            var extracted = await ExtractPartsAsync(list, _document?.Id);
            if (Stale(generation) || token.IsCancellationRequested)
            {
                return null;
            }

            var planDraft = draft;
            // If the store was sent to the page before, the page is asked first so that its
            // unsaved store edits are not overwritten by the reload.
            if (_storeSentToPage)
            {
                var state = await _bridge.GetStateAsync(token);
                if (Stale(generation) || token.IsCancellationRequested)
                {
                    return null;
                }

                if (!state.IsOk || state.Value == null)
                {
                    return HandOverUnavailable(Describe(state));
                }

                if (state.Value.Store is { Loaded: true } pageStore)
                {
                    // The page holds the store already; its own edits replace any kept draft.
                    _planDraft = null;
                    kept = null;
                    planDraft = null;
                    // The page has unsaved store edits. Its current draft is read and sent back
                    // with the reload.
                    if (pageStore.Dirty)
                    {
                        var current = await _bridge.GetDraftAsync(token, false);
                        if (Stale(generation) || token.IsCancellationRequested)
                        {
                            return null;
                        }

                        if (!current.IsOk || current.Value?.StorePlanJson == null)
                        {
                            return HandOverUnavailable(current.IsOk
                                ? L("Floorplan_Editor_Reason_NoStorePlan")
                                : Describe(current));
                        }

                        planDraft = current.Value;
                    }
                }
            }

            // The flag is set before the load, so a later hand-over asks the page first even if
            // this load fails.
            _storeSentToPage = true;
            _contentLoaded = true;
            var record = plan.Value.Document;
            // The load carries the saved plan JSON, any draft plan JSON, the open layout id, the
            // store name, the other plans and the open plan's name.
            var loaded = await _bridge.LoadStoreAsync(
                new StoreLoad(record?.PlanJson(), planDraft?.StorePlanJson, _document?.Id,
                    _store.StoreName, extracted.Parts, OpenPlanName()),
                token);
            if (Stale(generation) || token.IsCancellationRequested)
            {
                return null;
            }

            if (!loaded.IsOk || loaded.Value == null)
            {
                return HandOverUnavailable(Describe(loaded));
            }

            var report = loaded.Value;
            // Left out are the plans that could not be extracted here, plus the ones the page
            // reported as problems.
            var leftOut = extracted.Unreadable
                .Concat(report.Problems.Select(p => (PlanName(p.Name, p.Id), p.Error)))
                .ToList();
            foreach (var (planName, reason) in leftOut)
            {
                AppLog.Instance.Warn(LogTag, $"Floor plan {planName} is not in the store view: {reason}");
            }

            var notices = new List<Notice>();
            if (leftOut.Count > 0)
            {
                notices.Add(ListNotice("Floorplan_Editor_Notice_StorePlansLeftOut", leftOut));
            }

            // A list that may hold more rows than returned adds a notice.
            if (list.MaybeMore)
            {
                notices.Add((Notice)F("Floorplan_Editor_Notice_StorePlansMore", 100));
            }

            foreach (var warning in report.Warnings)
            {
                // Blank warnings are skipped. The rest are logged and shown as notices.
                if (string.IsNullOrWhiteSpace(warning.Text))
                {
                    continue;
                }

                AppLog.Instance.Warn(LogTag, $"Store plan ({warning.Code}): {warning.Text}");
                notices.Add((Notice)warning.Text);
            }

            // The edits-lost warning is only added in the store-only view, and only when the
            // caller collects warnings. The retry passes null.
            if (IsStoreOnly && warnings != null)
            {
                AddEditsLostWarning(draft, warnings);
            }

            // Success has no problem. kept is null when the page already held the store.
            return new StoreHandOver(null, record, notices, kept);
        }
        catch (Exception ex)
        {
            // Errors that arrive after the result became stale or cancelled are dropped, like the
            // null results above.
            if (Stale(generation) || token.IsCancellationRequested)
            {
                return null;
            }

            AppLog.Instance.Error(LogTag, "Handing the store context to the editor failed", ex);
            // A failure still returns the kept draft so AdoptStore does not lose it.
            return new StoreHandOver(ex.Message, null, Array.Empty<Notice>(), kept);
        }
        finally
        {
            IsLoadingStore = Interlocked.Decrement(ref _storeLoadsRunning) > 0;
        }
    }

    private void AdoptStore(StoreHandOver store)
    {
        _storeNotices = store.Notices;
        // On failure the returned draft, or else the one already held, is kept for a later load.
        // On success the draft is cleared because the page now has it. Notices are replaced either
        // way.
        if (store.Problem is { } problem)
        {
            _storeLoaded = false;
            _planDraft = store.Draft ?? _planDraft;
            StoreError = F("Floorplan_Editor_Error_StoreUnavailable", problem);
        }
        else
        {
            _storeLoaded = true;
            _storePlan = store.Record;
            _planDraft = null;
            StoreError = null;
        }

        RefreshState();
    }

    private static async Task<StoreParts> ExtractPartsAsync(StoreLayoutList list, string? openId)
    {
        // Small stores are read in place; larger ones are decoded off the UI thread.
        if (list.Rows.Sum(row => (long)(row.Document?.GlbBase64?.Length ?? 0)) <= InlineModelChars)
        {
            return ExtractParts(list, openId);
        }

        return await Task.Run(() => ExtractParts(list, openId));
    }

    private static StoreParts ExtractParts(StoreLayoutList list, string? openId)
    {
        var parts = new List<StoreContextPlan>();
        var unreadable = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in list.Rows)
        {
            // The open layout is skipped by ordinal id comparison.
            if (openId != null && string.Equals(row.Id, openId, StringComparison.Ordinal))
            {
                continue;
            }

            var name = PlanName(row.Name, row.Id);
            // A row with a problem or no document is listed as unreadable, with its own problem
            // text if it has one.
            if (row.Problem != null || row.Document is not { } document)
            {
                unreadable.Add((name, row.Problem ?? "the record could not be read"));
                continue;
            }

            // Only readable rows are marked as seen. An unreadable first copy does not stop a
            // later readable copy of the same id.
            if (!seen.Add(row.Id))
            {
                AppLog.Instance.Warn(LogTag,
                    $"Floor plan {row.Id} came twice in the store's list; it is handed to the store view once.");
                continue;
            }

            byte[] glb;
            try
            {
                // A null model decodes to an empty array, which TryReadLayoutJson then judges.
                glb = Convert.FromBase64String(document.GlbBase64 ?? "");
            }
            catch (FormatException)
            {
                unreadable.Add((name, "the model is not valid base64"));
                continue;
            }

            if (FloorplanGlb.TryReadLayoutJson(glb, out var layoutJson, out var error))
            {
                parts.Add(new StoreContextPlan(row.Id, NameForPage(name), layoutJson));
            }
            else
            {
                unreadable.Add((name, error));
            }
        }

        return new StoreParts(parts, unreadable);
    }

    /// <summary>
    /// The bridge's page form of the name is used when it gives one; otherwise the name is used as
    /// is.
    /// </summary>
    private static string NameForPage(string name) =>
        ScriptFloorplanEditorBridge.StoreNameForPage(name) ?? name;

    private string? OpenPlanName()
    {
        if (_document is not { } document)
        {
            return null;
        }

        // A valid edited name is used, trimmed. Otherwise the record's name is used, with
        // PlanName's fallbacks.
        return PlanName(NameValid ? Name.Trim() : document.Name, document.Id);
    }

    private static string PlanName(string? name, string? id)
    {
        // The name is used if not blank, else the id, else the localized unnamed text.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return string.IsNullOrWhiteSpace(id) ? L("Floorplan_Editor_StorePlan_Unnamed") : id;
    }

    [RelayCommand(CanExecute = nameof(CanRetryStore))]
    private async Task RetryStoreAsync()
    {
        // The command can be invoked directly, so the condition is checked again here.
        if (!CanRetryStore)
        {
            return;
        }

        // The generation is captured so that results arriving after a re-attach are treated as
        // stale.
        var generation = _attachGeneration;
        // Any store load still running is cancelled before the new token is stored.
        CancelStore();
        var cts = new CancellationTokenSource();
        _storeCts = cts;
        StoreError = null;
        IsLoadingStore = Interlocked.Increment(ref _storeLoadsRunning) > 0;
        try
        {
            var store = await HandOverStoreAsync(
                generation, cts.Token, ReadStoreContext(generation, cts.Token), _planDraft, null);
            if (store == null)
            {
                return;
            }

            AdoptStore(store);
            ComposeWarnings();
            // After adopting the store, a fresh snapshot updates the dirty state unless a newer
            // generation began.
            var state = await _bridge.GetStateAsync(CancellationToken.None);
            if (!Stale(generation) && state.IsOk && state.Value is { } snapshot)
            {
                ApplySnapshot(snapshot);
            }
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(LogTag, "Loading the store view again failed", ex);
            if (!Stale(generation))
            {
                StoreError = F("Floorplan_Editor_Error_StoreUnavailable", ex.Message);
            }
        }
        finally
        {
            IsLoadingStore = Interlocked.Decrement(ref _storeLoadsRunning) > 0;
            // A newer retry may have replaced the field already. Only this retry's own source is
            // cleared, and it is always disposed.
            if (ReferenceEquals(_storeCts, cts))
            {
                _storeCts = null;
            }

            cts.Dispose();
        }
    }

    private void CancelStore()
    {
        // The field is cleared before cancelling, so a second call finds nothing to cancel.
        var cts = _storeCts;
        _storeCts = null;
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // the load has already finished
        }
    }

    private (bool, bool) SaveParts()
    {
        // Returns (layout, store plan). The store plan is saved only if it is dirty and the store
        // has loaded. The layout part is saved if it is new, renamed or edited, or when nothing
        // else is pending. With only the store plan dirty the result is (false, true). With
        // nothing dirty it is (true, false).
        var storePlan = StorePlanDirty && _storeLoaded;
        var layout = HasLayoutRecord
                     && (_isNew || NameDirty || LayoutDirty || (!StorePlanDirty && _planDraft == null));
        return (layout, storePlan);
    }

    private async Task<bool> SaveStorePlanPartAsync()
    {
        // Blocks such as sign-out are checked before the page is asked for its draft.
        if (CommonBlockedReason() is { } blocked)
        {
            ShowError(blocked);
            return false;
        }

        if (!_storeLoaded)
        {
            ShowError(L("Floorplan_Editor_Save_StoreNotLoaded"));
            return false;
        }

        // The draft is read with true as its second argument, unlike the false used during
        // hand-over.
        var draft = await _bridge.GetDraftAsync(CancellationToken.None, true);
        if (!draft.IsOk || draft.Value == null)
        {
            ShowError(F("Floorplan_Editor_Error_StorePlanSave", Describe(draft)));
            return false;
        }

        if (draft.Value.StorePlanJson is not { } planJson)
        {
            ShowError(F("Floorplan_Editor_Error_StorePlanSave", L("Floorplan_Editor_Reason_NoStorePlan")));
            return false;
        }

        // The state may have changed while the draft was read.
        if (CommonBlockedReason() is { } blockedNow)
        {
            ShowError(blockedNow);
            return false;
        }

        StorePlanDocument candidate;
        try
        {
            // An existing store plan is updated. Without one, a new document is created for this
            // store and organization at the current time.
            var basis = _storePlan ?? StorePlanDocument.CreateNew(
                _store.StoreId, _store.StoreName, _store.OrganizationId, null, _services.Now());
            // WithPlan throws ArgumentException for plan JSON that is not an object; that is shown
            // as a save error.
            candidate = basis.WithPlan(planJson);
        }
        catch (ArgumentException ex)
        {
            AppLog.Instance.Error(LogTag, "The editor's store plan is not a JSON object", ex);
            ShowError(F("Floorplan_Editor_Error_StorePlanSave", ex.Message));
            return false;
        }

        StorePlanDocument saved;
        try
        {
            saved = await _services.SaveStorePlan(candidate, CancellationToken.None);
        }
        catch (StorePlanTooLargeException ex)
        {
            // Sizes are formatted with group separators in the current culture, for example
            // 1234567 as 1,234,567 in en-US.
            ShowError(F("Floorplan_Editor_Error_StorePlanTooLarge",
                ex.Bytes.ToString("N0", CultureInfo.CurrentCulture),
                ex.Limit.ToString("N0", CultureInfo.CurrentCulture)));
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Instance.Error(LogTag, $"Saving store plan {candidate.Id} failed", ex);
            ShowError(F("Floorplan_Editor_Error_StorePlanSave", ex.Message));
            return false;
        }

        // The saved document becomes the basis for the next save.
        _storePlan = saved;
        _savedAt = _services.Now();
        // The page is told which draft revision was saved, and its answer becomes PageDirty. A
        // failure here only adds an error; the save still counts as done.
        var marked = await _bridge.MarkStorePlanSavedAsync(draft.Value.Rev, CancellationToken.None);
        if (marked.IsOk)
        {
            PageDirty = marked.Value;
        }
        else
        {
            ShowError(F("Floorplan_Editor_Error_StorePlanNotMarked", Describe(marked)));
        }

        // A fresh snapshot brings the rest of the page state up to date after the save.
        var state = await _bridge.GetStateAsync(CancellationToken.None);
        if (state.IsOk && state.Value is { } snapshot)
        {
            ApplySnapshot(snapshot);
        }

        // True means the server save succeeded, even if marking or the snapshot failed.
        return true;
    }

    private void ShowError(string message)
    {
        // Messages are appended on new lines, so several failures from one save are shown
        // together.
        ErrorMessage = string.IsNullOrEmpty(ErrorMessage)
            ? message
            : ErrorMessage + Environment.NewLine + message;
    }
}
