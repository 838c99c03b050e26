/*
 * Links each room of the floor plan open in the editor to a store zone, either adopting a zone
 * whose code matches the room or creating one, and keeps the editor's derived state in step with
 * its observable flags. EnsureRoomZonesAsync reads the room plan from _bridge, loads and validates
 * the store's zone directory through _services, registers those zones with the bridge, links rooms
 * one at a time, then rereads the plan to verify. Links that are resolved but not yet applied stay
 * in _pendingZoneLinks, keyed by creation id, so a later run reuses the zone chosen or created for
 * that room. The partial change handlers route flag changes to RefreshState or RaiseDerived.
 */
using System;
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

public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    /// <summary>
    /// Creates or adopts the store zones still needed for room links.
    /// </summary>
    private async Task<bool> EnsureRoomZonesAsync(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The layout id is part of every room code derived below. Without a document, this
            // throws and the general catch turns it into an error message.
            var layoutId = _document?.Id ?? throw new InvalidOperationException("The store view has no floor plan whose rooms could be linked.");
            var plan = await _bridge.GetRoomZonePlanAsync(ct);
            if (!plan.IsOk || plan.Value is null)
            {
                throw new InvalidOperationException(Describe(plan));
            }

            // A plan with no rooms succeeds without loading, registering or creating any zone.
            if (plan.Value.Rooms.Count is 0)
            {
                return true;
            }

            // The list is mutable so that zones created in the loop can be appended and are then
            // seen by the later lookups and by the final verification.
            var directory = FloorplanZoneService.Validate(
                    await _services.Zones(_store.OrganizationId, _store.StoreId, ct),
                    _store.OrganizationId,
                    _store.StoreId)
                .ToList();
            ct.ThrowIfCancellationRequested();
            // A non-null reason means the layout can no longer be saved as-is. It is checked again
            // after the awaits because that state may have changed while they ran.
            if (LayoutSaveBlockedReason() is { } changedBeforeRegistration)
            {
                throw new InvalidOperationException(changedBeforeRegistration);
            }

            var registration = await _bridge.RegisterZonesAsync(
                directory.Select(z => new FloorplanZone(z.Id, z.Name)).ToArray(),
                _services.CanCreateZones(),
                ready: true,
                ct);
            if (!registration.IsOk)
            {
                throw new InvalidOperationException(Describe(registration));
            }

            // Before anything is changed, every room that already has a zone id must point at a
            // zone in the directory.
            foreach (var existing in plan.Value.Rooms)
            {
                var existingId = existing.ZoneId;
                if (existingId is not null && !directory.Any(z => z.Id == existingId))
                {
                    throw new InvalidOperationException(F("Floorplan_Editor_ZoneMissing", existing.Name, existingId));
                }
            }

            foreach (var room in plan.Value.Rooms)
            {
                ct.ThrowIfCancellationRequested();
                if (LayoutSaveBlockedReason() is { } changedBeforeLink)
                {
                    throw new InvalidOperationException(changedBeforeLink);
                }

                RoomZoneLink pending;
                // Rooms that are already linked are skipped, and any leftover pending entry for
                // their creation id is dropped.
                if (room.ZoneId is not null)
                {
                    if (room.CreationId is string existingCreationId)
                    {
                        _pendingZoneLinks.Remove(existingCreationId);
                    }

                    continue;
                }

                // An unlinked room needs a valid creation id, because the zone code is derived
                // from it.
                if (!FloorplanZoneService.ValidCreationId(room.CreationId))
                {
                    throw new InvalidOperationException(L("Floorplan_Editor_ZonesChanged"));
                }

                var creationId = room.CreationId!;
                if (!_pendingZoneLinks.TryGetValue(creationId, out pending!))
                {
                    // The code is built from the layout id and the creation id. More than one
                    // directory zone with that code is ambiguous and aborts the run.
                    var code = FloorplanZoneService.RoomCode(layoutId, creationId);
                    var matches = directory.Where(z => z.Code == code).ToArray();
                    if (matches.Length > 1)
                    {
                        throw new InvalidOperationException(F("Floorplan_Editor_ZoneDuplicate", room.Name));
                    }

                    var existing = matches.SingleOrDefault();
                    if (existing is null)
                    {
                        // A zone is created only when the service allows it and the room name is
                        // valid. The stored name is trimmed.
                        if (!_services.CanCreateZones())
                        {
                            throw new InvalidOperationException(L("Floorplan_Editor_ZonesNoScope"));
                        }

                        if (!FloorplanZoneService.ValidName(room.Name))
                        {
                            throw new InvalidOperationException(L("Floorplan_Editor_ZonesChanged"));
                        }

                        StatusMessage = F("Floorplan_Editor_ZoneCreating", room.Name);
                        existing = await _services.CreateZone(
                            _store.OrganizationId,
                            new ZoneInfo(null, _store.OrganizationId, _store.StoreId, room.Name.Trim(), code, null, null, null, null, null),
                            ct);
                        // The new zone is validated against the same organization and store before
                        // it joins the directory.
                        FloorplanZoneService.Validate([existing], _store.OrganizationId, _store.StoreId);
                        directory.Add(existing);
                    }

                    pending = new RoomZoneLink(room.RoomId, existing.Id, existing.Name, creationId);
                    // The link is recorded before it is applied, so a failed link leaves the
                    // created zone to be reused instead of creating another.
                    _pendingZoneLinks[creationId] = pending;
                }
                else if (!directory.Any(z => z.Id == pending.ZoneId))
                {
                    // A reused pending link is refused if its zone has since left the directory.
                    throw new InvalidOperationException(F("Floorplan_Editor_ZoneMissing", room.Name, pending.ZoneId));
                }

                // The room id is refreshed because the pending entry may have been recorded
                // against an earlier id for the same creation id.
                var patch = pending with { RoomId = room.RoomId };
                // This call does not receive ct, so cancellation only takes effect at the checks
                // between rooms.
                var linked = await _bridge.LinkRoomZonesAsync([patch], CancellationToken.None);
                if (!linked.IsOk || linked.Value is null)
                {
                    throw new InvalidOperationException(Describe(linked));
                }

                // Exactly one link must be reported with no rejections. When there are rejection
                // errors, they are joined with spaces as the message.
                if (linked.Value.Linked is not 1 || linked.Value.Rejected.Count > 0)
                {
                    throw new InvalidOperationException(linked.Value.Rejected.Count > 0
                        ? string.Join(" ", linked.Value.Rejected.Select(r => r.Error))
                        : L("Floorplan_Editor_ZonesChanged"));
                }

                // The pending entry is removed only after the bridge confirms the link.
                _pendingZoneLinks.Remove(creationId);
            }

            ct.ThrowIfCancellationRequested();
            // Rereading the plan confirms that every room now has a zone id present in the
            // directory.
            var verification = await _bridge.GetRoomZonePlanAsync(ct);
            if (!verification.IsOk || verification.Value is null)
            {
                throw new InvalidOperationException(Describe(verification));
            }

            if (verification.Value.Rooms.Any(r => r.ZoneId is null || !directory.Any(z => z.Id == r.ZoneId)))
            {
                throw new InvalidOperationException(L("Floorplan_Editor_ZonesChanged"));
            }

            StatusMessage = null;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // After a requested cancellation, the error shown is the current block reason, if any.
            // A plain cancellation therefore leaves no error.
            StatusMessage = null;
            ErrorMessage = LayoutSaveBlockedReason();
            return false;
        }
        catch (Exception ex)
        {
            // Every other failure is logged, and its message is shown through the localized
            // save-error text.
            AppLog.Instance.Error(LogTag, "Linking floorplan rooms to store zones failed", ex);
            StatusMessage = null;
            ErrorMessage = F("Floorplan_Editor_ZoneSaveError", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Name, busy, dirty, locked and loading flags trigger a full RefreshState.
    /// </summary>
    partial void OnNameChanged(string value) => RefreshState();

    partial void OnIsSavingChanged(bool value) => RefreshState();

    partial void OnIsExportingChanged(bool value) => RefreshState();

    partial void OnIsDeletingChanged(bool value) => RefreshState();

    /// <summary>
    /// Confirmation and check-failure flags only raise the derived properties.
    /// </summary>
    partial void OnIsConfirmingDiscardChanged(bool value) => RaiseDerived();

    partial void OnIsCheckFailedChanged(bool value) => RaiseDerived();

    partial void OnIsConfirmingDeleteChanged(bool value) => RaiseDerived();

    partial void OnPageDirtyChanged(bool value) => RefreshState();

    partial void OnPageLockedChanged(bool value) => RefreshState();

    partial void OnIsStartingChanged(bool value) => RefreshState();

    partial void OnIsRefreshingCatalogChanged(bool value) => RefreshState();
}
