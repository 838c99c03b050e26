using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// Workflow host for an organisation's floor plan.
/// </summary>
public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    /// <summary>
    /// Outcome of a handover: whether it was replaced, why it stopped, what it
    /// reported and how many entries it registered.
    /// </summary>
    private sealed record HandOverResult(bool Stale, string? Stop, IReadOnlyList<Notice> Notices, int Registered = 0)
    {
        /// <summary>
        /// One shared instance is enough, since the record is immutable and a replaced handover has
        /// no message, notices or entries.
        /// </summary>
        public static HandOverResult Replaced { get; } =
            new(true, null, Array.Empty<Notice>(), 0);

        /// <summary>
        /// A stop carries only its message, with no notices and zero registered.
        /// </summary>
        public static HandOverResult Stopped(string message) =>
            new(false, message, Array.Empty<Notice>(), 0);
    }

    /// <summary>
    /// Outcome of waiting on the assets: replaced, stopped with a reason, or a snapshot.
    /// </summary>
    private sealed record AssetWait(bool Stale, string? Stop, EditorSnapshot? Snapshot);

    /// <summary>
    /// Forwards the auth service's organisation and session events to the editor.
    /// </summary>
    /// <remarks>
    /// Weak, so nothing this subscribes to keeps the editor reachable once it
    /// is replaced. <see cref="Unhook"/> still runs on every path we control;
    /// the weak wrapper is the fallback for ones we do not.
    /// </remarks>
    private sealed class AuthEventForwarder
    {
        /// <summary>
        /// Only a weak reference is held, because both event sources keep this forwarder reachable;
        /// a strong one would keep a replaced editor alive through them.
        /// </summary>
        private readonly WeakReference<FloorplanEditorViewModel> _target;
        private bool _hooked;

        public AuthEventForwarder(FloorplanEditorViewModel target)
        {
            _target = new WeakReference<FloorplanEditorViewModel>(target);
            // Subscribes at construction, so the forwarder passes events on from the moment it
            // exists until Unhook.
            Hook();
        }

        public bool IsHooked => _hooked;

        private void Hook()
        {
            AuthService.Instance.OrganizationChanged += OnOrganizationChanged;
            AuthService.SessionEnded += OnSessionEnded;
            _hooked = true;
        }

        public void Unhook()
        {
            // Repeat calls return here, so an explicit Unhook and one triggered by a collected
            // editor can both run.
            if (!_hooked) return;
            _hooked = false;
            AuthService.Instance.OrganizationChanged -= OnOrganizationChanged;
            AuthService.SessionEnded -= OnSessionEnded;
        }

        private void OnOrganizationChanged(object? sender, OrganizationChangedEventArgs e)
        {
            if (_target.TryGetTarget(out var editor))
            {
                editor.HandleOrganizationChanged();
                return;
            }
            // The editor has been collected, so detach; otherwise the event sources keep this
            // forwarder alive and call it on every later event.
            Unhook();
        }

        private void OnSessionEnded(bool revokeWatch)
        {
            if (_target.TryGetTarget(out var editor))
            {
                editor.HandleSessionEnded();
                return;
            }
            Unhook();
        }
    }

    /// <summary>
    /// The two reads a handover waits on, grouped. Tasks rather than results,
    /// so the caller decides what to wait on.
    /// </summary>
    private sealed record StoreReads(
        Task<ReadResult<StorePlanRead>> Plan,
        Task<ReadResult<StoreLayoutList>> Layouts);

    /// <summary>
    /// What handover extracted, rather than four out-parameters written as it goes.
    /// </summary>
    private sealed record StoreHandOver(
        string? Problem, StorePlanDocument? Record,
        IReadOnlyList<Notice> Notices, Draft Draft);

    /// <summary>The record's readable parts and the unreadable ones, as (name, reason).</summary>
    private sealed record StoreParts(
        IReadOnlyList<StoreContextPlan> Parts,
        IReadOnlyList<(string Name, string Reason)> Unreadable);
}
