using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
    {
        // A notice keeps a short text and, when the short text leaves something out, the full one.
        private static Notice ListNotice(string key, IReadOnlyList<(string ObjectId, string Problem)> problems)
        {
            string full = F(key, ListProblems(problems, MostListed));
            // With more than three problems, the short text names only three and the full text
            // lists up to MostListed. Five problems give a three-name summary plus the longer
            // list.
            if (problems.Count > 3)
            {
                return new Notice(F(key, ListNames(problems, 3)), full);
            }
            return new Notice(full, null);
        }

        private static Notice ReasonNotice(string key, string reason)
        {
            // The length is measured on the flattened text; a short reason is still shown with its
            // original line breaks.
            string flatten = reason.ReplaceLineEndings(" ").Trim();
            if (flatten.Length <= LongestSummaryReason)
            {
                return F(key, reason);
            }
            // 137 characters plus "..." give a summary of at most 140 characters.
            string cut = flatten[..137];
            // A cut that ends on a high surrogate would leave half of a surrogate pair, so that
            // character is dropped as well.
            if (char.IsHighSurrogate(cut[^1]))
            {
                cut = cut[..^1];
            }
            string summary = cut.TrimEnd() + "...";
            return new Notice(F(key, summary), F(key, reason));
        }

        void AddEditsLostWarning(Draft? restoredDraft, List<PageLine> warnings)
        {
            if (_editsAtAttachRev is not int editsRev)
            {
                return;
            }
            // Cleared here so the lost-edits warning appears at most once per attach.
            _editsAtAttachRev = null;
            // With no restored draft every edit is lost; with a draft older than the edits, only
            // some of them are. A draft at the same rev or a later one adds no warning.
            if (restoredDraft is null)
            {
                warnings.Add(new PageLine(Array.Empty<LoadWarning>(), L("Floorplan_Editor_Warning_EditsLost")));
            }
            else if (restoredDraft.Rev < editsRev)
            {
                warnings.Add(new PageLine(Array.Empty<LoadWarning>(), L("Floorplan_Editor_Warning_EditsPartlyLost")));
            }
        }
        static string Describe(BridgeResult result) => DescribeParts(result.Failure, result.Error);
        static string Describe<T>(BridgeResult<T> result) => DescribeParts(result.Failure, result.Error);
        /// <summary>
        /// Falls back to the failure's enum name when the bridge gave no error text.
        /// </summary>
        static string DescribeParts(BridgeFailure failure, string? error) =>
            string.IsNullOrWhiteSpace(error) ? failure.ToString() : error;

        void OnBridgeStatusChanged(object? sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }
            if (_bridge.Status == BridgeStatus.Unavailable)
            {
                // An unavailable bridge will not finish starting, so the starting state ends here
                // instead of waiting.
                IsStarting = false;
            }
            RefreshState();
        }
        void OnBridgeSnapshotChanged(object? sender, EditorSnapshot snapshot) => ApplySnapshot(snapshot);

        void ApplySnapshot(EditorSnapshot snapshot)
        {
            if (_disposed)
            {
                return;
            }
            // The same snapshot object arriving twice, from the event and from a poll, is skipped,
            // so its notices are not logged again.
            if (ReferenceEquals(snapshot, _lastApplied))
            {
                return;
            }
            _lastApplied = snapshot;
            // While a discard is pending, or before a layout exists, the editor's dirty flags are
            // ignored so they do not undo the discard.
            if (!_discardPending && snapshot.HasLayout)
            {
                PageDirty = snapshot.Dirty;
                LayoutDirty = snapshot.LayoutDirty;
                StorePlanDirty = snapshot.Store is { Dirty: true };
            }
            // A lock taken during load holds even when the editor reports the page unlocked.
            PageLocked = snapshot.Locked || _loadLocked;
            foreach (EditorNotice notice in snapshot.Notices)
            {
                if (string.IsNullOrWhiteSpace(notice.Text))
                {
                    continue;
                }
                AppLog.Instance.Warn(LogTag, $"Editor notice ({notice.Level}): {notice.Text}");
                // With several notices, the last one with text is the one left in the status line.
                StatusMessage = notice.Text;
            }
            RefreshState();
        }
        internal bool IsPolling => _timer is not null;

        void StartPolling()
        {
            if (_timer is not null || _disposed)
            {
                return;
            }
            _timer = new DispatcherTimer { Interval = _services.PollInterval };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        void StopPolling()
        {
            if (_timer is null)
            {
                return;
            }
            _timer.Stop();
            // Unhooked so that a stopped timer no longer calls into this view model.
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }

        /// <summary>
        /// async void is required by the Tick event; the catch keeps an exception from escaping
        /// onto the dispatcher.
        /// </summary>
        async void OnTimerTick(object? sender, EventArgs e)
        {
            try
            {
                await PollAsync();
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error(LogTag, "The poll failed", ex);
            }
        }

        internal async Task PollAsync()
        {
            // A tick that arrives while the previous poll is still awaiting is skipped, so polls
            // never overlap.
            if (_polling || _disposed || !BridgeUsable)
            {
                return;
            }
            _polling = true;
            try
            {
                BridgeResult<EditorSnapshot?> result = await _bridge.PollAsync();
                EditorSnapshot? snapshot = result.Value;
                if (snapshot is not null)
                {
                    ApplySnapshot(snapshot);
                }
                else
                {
                    // With no snapshot the state is still refreshed, since the bridge status may
                    // have changed.
                    RefreshState();
                }
            }
            finally
            {
                _polling = false;
            }
        }
        [RelayCommand]
        void DismissError() => ErrorMessage = null;

        [RelayCommand(CanExecute = nameof(CanReload))]
        void ReloadEditor()
        {
            ErrorMessage = null;
            RecreateHost?.Invoke();
        }

        [RelayCommand(CanExecute = nameof(CanRetry))]
        void Retry()
        {
            if (!CanRetry)
            {
                return;
            }
            // Bumping the generation marks results still arriving from the earlier flow as stale.
            _attachGeneration++;
            _loadFailed = false;
            ErrorMessage = null;
            ResetNotices();
            StartFlow();
        }

        [RelayCommand(CanExecute = nameof(CanRetryCatalog))]
        async Task RetryCatalogAsync()
        {
            if (!CanRetryCatalog)
            {
                return;
            }
            int generation = _attachGeneration; // a different store cancels this retry cleanly
            CancelFlow();
            var cts = new CancellationTokenSource();
            _flowCts = cts;
            IsRefreshingCatalog = true;
            try
            {
                DiscardCatalog(); // cleared first, so a failure never leaves the old store's lists
                StartUpReads? reads = await ReadCatalogAndDevicesAsync(generation, cts.Token);
                if (reads is null)
                {
                    return;
                }
                HandOverResult stepped = await HandOverAsync(generation, cts.Token, reads);
                if (stepped.Stale)
                {
                    return;
                }
                if (stepped.Stop is { } stopMessage)
                {
                    ErrorMessage = stopMessage;
                    return;
                }
                AdoptHandOver(reads, stepped);
                if (stepped.Registered > 0)
                {
                    DropAssetWarnings(); // the editor refreshed its own check, so our copy of the same warning is stale
                }
                ComposeWarnings();
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error(LogTag, "Reading the device catalog and the devices again failed", ex);
                // A failure that belongs to a store the view has since left is logged but not
                // shown.
                if (!Stale(generation))
                {
                    ErrorMessage = F("Floorplan_Editor_Error_Start", ex.Message);
                }
            }
            finally
            {
                IsRefreshingCatalog = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanSaveNow))]
        async Task SaveAsync()
        {
            if (IsSaving || _disposed)
            {
                return;
            }
            ErrorMessage = null;
            StatusMessage = null;
            // Checked after the messages are cleared, so an earlier error does not stay on screen
            // next to a save that silently does nothing.
            if (_deleted)
            {
                return; // the delete already won; a later Save must not recreate the layout
            }
            if (SaveBlockedReason() is { } blocked)
            {
                ErrorMessage = blocked; // nothing is saved
                return;
            }
            (bool layoutPart, bool storePlanPart) = SaveParts();
            if (!layoutPart && !storePlanPart)
            {
                return;
            }

            IsSaving = true;
            IsConfirmingDelete = false;
            var devicePhase = new CancellationTokenSource(); // the Cancel button cancels only this phase
            _saveCts = devicePhase;
            bool storePlanPhase = false; // which part a failure's message describes
            try
            {
                // The store plan is saved only after the layout part succeeds or was not needed; a
                // layout failure leaves the plan unsaved.
                if (layoutPart && !await SaveLayoutPartAsync(devicePhase.Token))
                {
                    return;
                }
                // The store plan part runs only when the plan is dirty or a plan draft exists.
                if (!StorePlanDirty && _planDraft is null)
                {
                    return;
                }
                storePlanPhase = true;
                await SaveStorePlanPartAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException) // Cancel is not an error
            {
                AppLog.Instance.Error(LogTag, storePlanPhase ? "Saving the store plan failed unexpectedly" : "Saving the floor plan failed unexpectedly", ex);
                ErrorMessage = storePlanPhase
                    ? F("Floorplan_Editor_Error_StorePlanSave", ex.Message)
                    : DescribeFailure("Floorplan_Editor_Error_SaveFailed", Name!.Trim(), ex);
            }
            finally
            {
                _saveCts = null;
                devicePhase.Dispose();
                IsSaving = false;
                // In finally, so a leave that waited for the save goes ahead on every exit path,
                // cancel included.
                ResumeLeaveAfterBusy();
            }
        }

        async Task<bool> SaveLayoutPartAsync(CancellationToken devicePhase)
        {
            string name = Name!.Trim();
            // 1. Devices for the objects the canvas just placed, so the map can show them.
            if (!await AddDevicesAsync(devicePhase))
            {
                return false;
            }
            // 1b. Zones for the rooms on the canvas, before the glTF is built.
            if (!await EnsureRoomZonesAsync(devicePhase))
            {
                return false;
            }
            // 2. The canvas builds the glTF the store map renders and names its freshness.
            BridgeResult<ExportedLayout?> exported = await _bridge.ExportAsync(name, CancellationToken.None, true);
            if (!exported.IsOk || exported.Value is null)
            {
                ErrorMessage = F("Floorplan_Editor_Error_Export", Describe(exported));
                return false;
            }
            // Checked again after the export, because the page state can change while the export
            // is awaited.
            if (LayoutSaveBlockedReason() is { } blockedAfterExport)
            {
                ErrorMessage = blockedAfterExport; // the glTF was never written anywhere
                return false;
            }
            ExportedLayout export = exported.Value;
            SetWarnings(export.Warnings);

            // 3. Patch only what the editor changes; every other stored field travels unchanged.
            StoreLayoutDocument candidate = CopyForSave(_document!, name, Convert.ToBase64String(export.Glb));
            long measured = StoreLayoutLimits.Measure(candidate);
            // Only a warning; the server still decides, and a layout it refuses ends in
            // LayoutTooLargeException below.
            if (measured > InlineModelChars)
            {
                string big = F("Floorplan_Editor_Warning_Size", measured.ToString("N0", CultureInfo.CurrentCulture));
                // Appended so it does not overwrite a status already set in this save, such as the
                // number of devices added.
                StatusMessage = string.IsNullOrEmpty(StatusMessage) ? big : StatusMessage + " " + big;
            }
            StoreLayoutDocument saved;
            try
            {
                saved = await _services.Save(candidate, CancellationToken.None);
            }
            catch (LayoutTooLargeException ex)
            {
                // Both sizes use the current culture's digit grouping, so 1234567 is shown as
                // 1,234,567 in English.
                ErrorMessage = F("Floorplan_Editor_Error_SaveTooLarge",
                    ex.Bytes.ToString("N0", CultureInfo.CurrentCulture),
                    ex.Limit.ToString("N0", CultureInfo.CurrentCulture));
                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Instance.Error(LogTag, $"Saving layout {candidate.Id} failed", ex);
                ErrorMessage = DescribeFailure("Floorplan_Editor_Error_SaveFailed", name, ex);
                return false;
            }

            // 4. Adopt the server's copy: reloading it later must not flag a change that already happened.
            _document = saved;
            _isNew = false;
            _savedAt = _services.Now();
            Name = saved.Name;

            // 5. Tell the editor which rev was saved; it answers whether the page is still dirty.
            BridgeResult<bool> marked = await _bridge.MarkSavedAsync(export.Rev);
            if (marked.IsOk)
            {
                PageDirty = marked.Value;
            }
            else
            {
                // A failed mark does not fail the save; the layout is already on the server, so
                // the method still returns true.
                ErrorMessage = F("Floorplan_Editor_Error_SaveNotMarked", Describe(marked));
            }
            // Re-reads the editor state so the dirty and locked flags match the editor after the
            // save.
            BridgeResult<EditorSnapshot?> state = await _bridge.GetStateAsync();
            if (state.IsOk && state.Value is { } self)
            {
                ApplySnapshot(self);
            }
            await NotifySavedAsync(saved);
            return true;
        }

        /// <summary>Cancels the device phase of a running save.</summary>
        void CancelDevicePhase()
        {
            // The save disposes the source in its finally, so a click that lands just after the
            // phase ended throws ObjectDisposedException.
            try
            {
                _saveCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // the phase ended between the click and here, which is what the user asked for
            }
        }

        /// <summary>
        /// Adds devices for the objects the canvas placed and links each to the object it stands for.
        /// A failure here stops the save.
        /// </summary>
        async Task<bool> AddDevicesAsync(CancellationToken ct)
        {
            var notices = new List<string>(); // what the report tooltip says later; ErrorMessage is taken by the failure paths
            try
            {
                // 1. Finish the links an earlier save left pending.
                List<PendingLink> pending;
                lock (_pendingLinks)
                {
                    // A copy under the lock, because device callbacks add to the list and
                    // LinkAsync removes from it while this loop awaits.
                    pending = _pendingLinks.ToList();
                }
                int orphaned = 0;
                foreach (PendingLink item in pending)
                {
                    try
                    {
                        if (!await LinkAsync(item))
                        {
                            orphaned++; // the editor rejected this link
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        AppLog.Instance.Warn(LogTag, $"Linking device {item.Link.DeviceId} to object {item.Link.ObjectId} failed: {ex.Message}");
                        // A link request that throws stops the whole save, before any new devices
                        // are created.
                        ErrorMessage = F("Floorplan_Editor_Error_DeviceLink", item.TypeName, ex.Message);
                        return false;
                    }
                }

                BridgeResult<DevicePlan?> plan = await _bridge.GetDevicePlanAsync();
                if (!plan.IsOk || plan.Value is null)
                {
                    ErrorMessage = F("Floorplan_Editor_Error_DevicePlan", Describe(plan));
                    return false;
                }
                var unlinked = plan.Value.Unlinked;
                // Nothing left to create. Links the editor rejected above are still reported.
                if (unlinked.Count == 0)
                {
                    if (orphaned > 0)
                    {
                        notices.Add(F("Floorplan_Editor_Warning_DevicesOrphaned", orphaned));
                    }
                    return true;
                }

                // 2. Without the right to create devices, the layout saves without them.
                if (!_services.CanCreateDevices())
                {
                    notices.Add(F("Floorplan_Editor_Notice_DevicesNoScope", unlinked.Count));
                    // The objects stay unlinked, so a later save picks them up again.
                    return true; // the layout still saves; the next save attempts the devices once the grant lands
                }

                // 3. An object whose asset has no type in the catalog is left out and counted.
                FloorplanCatalogResult? catalog = _catalog;
                var withType = unlinked.Where(o => catalog is not null && catalog.Types.ContainsKey(o.Asset)).ToList();
                if (withType.Count < unlinked.Count)
                {
                    notices.Add(F("Floorplan_Editor_Notice_DevicesNoType", unlinked.Count - withType.Count));
                }
                if (withType.Count == 0)
                {
                    return true;
                }
                FloorplanDeviceNamer names;
                lock (_namerGate)
                {
                    // The clone hands out names for this batch; only names of devices actually
                    // created are written back to the shared namer, so a failed batch does not use
                    // up numbers.
                    names = _namer!.Clone(); // numbers continue from the names already taken
                }
                List<NewFloorplanDevice> newDevices = withType.Select(o =>
                {
                    FloorplanCatalogType type = catalog!.Types[o.Asset];
                    return new NewFloorplanDevice(o.ObjectId, _store!.OrganizationId, _store.StoreId, names.Next(type.DeviceType, type.Name), type);
                }).ToList();

                // 4. Each device is linked as soon as it is created.
                int total = newDevices.Count;
                int linked = 0;
                int rejectedByPage = 0; // counted from any thread; added to the summary below
                StatusMessage = F("Floorplan_Editor_Status_AddingDevices", 0, total);

                DeviceCreationOutcome result = await FloorplanDeviceService.CreateAllAsync(newDevices,
                    _services.CreateDevice,
                    async (device, made) =>
                    {
                        var link = new PendingLink(new DeviceLink(device.ObjectId, made.Id, made.Name), device.Type.Name);
                        lock (_pendingLinks)
                        {
                            _pendingLinks.Add(link); // a link that fails from here on is retried by the next save
                        }
                        lock (_namerGate)
                        {
                            _namer!.Add(device.Type.DeviceType, made.Name); // a later object of the type continues from here
                        }
                        if (!await LinkAsync(link))
                        {
                            Interlocked.Increment(ref rejectedByPage);
                        }
                        StatusMessage = F("Floorplan_Editor_Status_AddingDevices", Interlocked.Increment(ref linked), total);
                    }, ct, 3);
                StatusMessage = null;

                if (result.Failure is { } failure)
                {
                    AppLog.Instance.Error(LogTag, $"Adding a device for object {failure.Device.ObjectId} ({failure.Device.Type.DeviceType}) failed after {Volatile.Read(ref linked)} of {total}", failure.Error);
                    string error = string.IsNullOrWhiteSpace(failure.Error.Message) ? failure.Error.GetType().Name : failure.Error.Message;
                    // Links the editor rejected do not count as linked.
                    int linkedNow = Math.Max(0, Volatile.Read(ref linked) - Volatile.Read(ref rejectedByPage));
                    ErrorMessage = failure.WhileLinking
                        ? F("Floorplan_Editor_Error_DeviceLink", failure.Device.Type.Name, error)
                        : F("Floorplan_Editor_Error_DeviceCreate", failure.Device.Type.Name, error, linkedNow);
                    return false;
                }
                if (LayoutSaveBlockedReason() is { } deviceBlocked)
                {
                    ErrorMessage = deviceBlocked;
                    return false;
                }
                // A cancel after creation stops the save before the export; the devices already
                // created remain, and their links remain as well.
                if (ct.IsCancellationRequested)
                {
                    return false; // devices already made and linked stay linked
                }
                int unsatisfiedLinks = orphaned + Volatile.Read(ref rejectedByPage);
                if (unsatisfiedLinks > 0)
                {
                    notices.Add(F("Floorplan_Editor_Warning_DevicesOrphaned", unsatisfiedLinks));
                }
                if (result.Created.Count > 0)
                {
                    StatusMessage = F("Floorplan_Editor_Status_DevicesAdded", result.Created.Count);
                }
                return true;
            }
            finally
            {
                // Published in finally, so notices gathered before a failure or a cancel still
                // reach the tooltip.
                _deviceNotices = notices;
                ComposeWarnings();
            }
        }

        /// <summary>
        /// Links one device, one request at a time. A failed request throws and leaves the link pending;
        /// once the editor answers, the link is no longer pending. Returns false if the editor rejected it.
        /// </summary>
        async Task<bool> LinkAsync(PendingLink pending)
        {
            // One link request at a time, whether it comes from the pending loop or from a
            // device-creation callback.
            await _linkGate.WaitAsync();
            try
            {
                BridgeResult<LinkReport?> result = await _bridge.LinkDevicesAsync(new[] { pending.Link });
                if (!result.IsOk || result.Value is null)
                {
                    // Throwing before the removal below leaves the link in _pendingLinks, so the
                    // next save sends it again.
                    throw new InvalidOperationException(Describe(result));
                }
                lock (_pendingLinks)
                {
                    // A rejected link is dropped from pending as well, so it is not retried on
                    // every save; the caller counts it as orphaned instead.
                    _pendingLinks.Remove(pending); // the editor answered; whatever the report says is final
                }
                if (result.Value.Rejected.Count == 0)
                {
                    return true;
                }
                foreach (RejectedLink rejected in result.Value.Rejected)
                {
                    AppLog.Instance.Warn(LogTag, $"The editor did not link device {pending.Link.DeviceId} to object {rejected.ObjectId}: {rejected.Error}");
                }
                return false;
            }
            finally
            {
                _linkGate.Release();
            }
        }

        async Task NotifySavedAsync(StoreLayoutDocument saved)
        {
            if (_onSaved is null)
            {
                return;
            }
            try
            {
                // A failing callback does not undo the save; it only sets the error message.
                await _onSaved(saved);
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error(LogTag, "The saved callback failed", ex);
                ErrorMessage = F("Floorplan_Editor_Error_SavedCallback", ex.Message);
            }
        }

        /// <summary>
        /// A copy of the stored document with only the name and the model replaced.
        /// </summary>
        static StoreLayoutDocument CopyForSave(StoreLayoutDocument source, string name, string glbBase64) => new()
        {
            Id = source.Id,
            Kind = source.Kind,
            OrganizationId = source.OrganizationId,
            PartitionKey = source.PartitionKey,
            StoreId = source.StoreId,
            StoreName = source.StoreName,
            Name = name,
            Description = source.Description,
            SvgDataBase64 = source.SvgDataBase64,
            GlbBase64 = glbBase64,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            CreatedBy = source.CreatedBy,
            UpdatedBy = source.UpdatedBy,
            Extra = source.Extra is null ? null : new System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>(source.Extra)
        };

        /// <summary>
        /// Names a save that failed. An InvalidOperationException that carries an HTTP status already
        /// has its message; anything else is wrapped with the layout name.
        /// </summary>
        static string DescribeFailure(string key, string name, Exception ex) =>
            ex is InvalidOperationException && ex.Data.Contains("HttpStatus") ? ex.Message : F(key, name, ex.Message);

        /// <summary>
        /// Publishes the warnings that have text as one line of page warnings.
        /// </summary>
        void SetWarnings(IReadOnlyList<LoadWarning> warnings)
        {
            // Replaces every earlier page line; a list without text leaves the old lines in place.
            List<LoadWarning> kept = warnings.Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            if (kept.Count == 0)
            {
                return;
            }
            _pageWarnings = new[] { new PageLine(kept, null) };
            ComposeWarnings();
        }

        /// <summary>
        /// Drops the catalog's per-asset diagnostics. Called when a device retry refreshed the catalog: the
        /// editor repeats its own check after the refresh, and the copy captured at load would keep the
        /// diagnostics the retry was meant to clear.
        /// </summary>
        void DropAssetWarnings()
        {
            var kept = new List<PageLine>(_pageWarnings.Count);
            foreach (PageLine line in _pageWarnings)
            {
                if (line.Items.Count == 0)
                {
                    kept.Add(line); // the size note names no asset
                    continue;
                }
                // A line that loses some items is kept with the rest, a line that loses all of
                // them is dropped, and an unchanged line is kept as the same instance.
                var rest = line.Items.Where(item => !AssetWarningCodes.Contains(item.Code, StringComparer.Ordinal)).ToList();
                if (rest.Count > 0)
                {
                    kept.Add(rest.Count == line.Items.Count ? line : line with { Items = rest });
                }
            }
            _pageWarnings = kept;
        }

        /// <summary>Exports the current draft's glTF and hands the bytes to the SaveFile hook. Does not touch the server.</summary>
        [RelayCommand(CanExecute = nameof(CanExportNow))]
        async Task ExportAsync()
        {
            if (IsExporting || _disposed)
            {
                return;
            }
            ErrorMessage = null;
            StatusMessage = null;
            if (ExportBlockedReason() is { } blocked)
            {
                ErrorMessage = blocked;
                return;
            }
            // A hook changed during the export cannot redirect the file to a different target.
            Func<string, byte[], Task<bool>>? pick = SaveFile; // read once, before the awaits
            IsExporting = true;
            IsConfirmingDelete = false;
            try
            {
                // With an invalid name and no document the name is empty, and the file becomes
                // "floorplan.glb".
                string name = NameValid ? Name!.Trim() : _document?.Name ?? "";
                BridgeResult<ExportedLayout?> exported = await _bridge.ExportAsync(name, CancellationToken.None, false);
                if (!exported.IsOk || exported.Value is null)
                {
                    ErrorMessage = F("Floorplan_Editor_Error_Export", Describe(exported));
                    return;
                }
                SetWarnings(exported.Value.Warnings);
                string fileName = SuggestedFileName(name);
                bool saved;
                try
                {
                    saved = await pick!(fileName, exported.Value.Glb);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppLog.Instance.Error(LogTag, "Writing the exported file failed", ex);
                    ErrorMessage = F("Floorplan_Editor_Error_File", ex.Message);
                    return;
                }
                // A false result from the hook leaves no status message.
                if (saved)
                {
                    StatusMessage = F("Floorplan_Editor_Status_Exported", fileName);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Instance.Error(LogTag, "Exporting the floor plan failed unexpectedly", ex);
                ErrorMessage = F("Floorplan_Editor_Error_Export", ex.Message);
            }
            finally
            {
                IsExporting = false;
            }
        }

        /// <summary>A <c>.glb</c> file name from the layout name: invalid and control characters become '_', trailing dots are dropped, and a name with nothing left becomes "floorplan".</summary>
        internal static string SuggestedFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                sb.Append(char.IsControl(c) || Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            // "A/B.." becomes "A_B". Names such as "..." or "//" leave nothing but dots or
            // underscores, so they fall back to "floorplan".
            string stem = sb.ToString().Trim().TrimEnd('.');
            if (stem.Length == 0 || stem.All(c => c == '_'))
            {
                stem = "floorplan";
            }
            return stem + ".glb";
        }

        [RelayCommand(CanExecute = nameof(CanDeleteNow))]
        void RequestDelete()
        {
            ErrorMessage = null;
            IsConfirmingDelete = true;
        }

        [RelayCommand]
        void CancelDelete() => IsConfirmingDelete = false;
    }
}
