using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using App.Models;

namespace App.ViewModels;

/// <summary>
/// What a concierge gadget needs from whatever is hosting it — the 55" device view, the in-app
/// preview on the Devices tab, or any future status-board surface.
///
/// Extracted so <see cref="App.Services.KioskRegistrationCoordinator"/> can tell every renderer
/// "the content set just changed" without knowing WHICH renderer is open.
/// </summary>
public interface IConciergeContentHost
{
    /// <summary>Reload the pages and everything on them. The host decides what "reload" covers —
    /// concierge chrome, zone layouts/tiles, weather, and whatever domain data is open.</summary>
    Task RefreshAsync();

    /// <summary>The pages currently rendered, in order.</summary>
    ObservableCollection<ConciergePage> Pages { get; }

    /// <summary>Tenant the concierge belongs to — for host services that need identifying context
    /// (weather, activity). Not part of the content set itself; a host that fans out should ignore
    /// changes here and react only to content-set changes.</summary>
    string TenantId { get; }

    /// <summary>Store-backed kiosk: which store/device this host is rendering. Empty for non-store hosts.</summary>
    string DeviceStoreId { get; }
    /// <summary>
    /// Paired with DeviceStoreId, this names the zone inside that store that this host renders. The
    /// operator picks it from the list that GetDeviceStoreZonesAsync returns. A host that isn't
    /// store-backed has no store, so it has no zone to name either.
    /// </summary>
    string DeviceZoneId { get; }

    /// <summary>Store-backed kiosk only: the store's zones (the operator picks the one the device stands in). Empty
    /// for non-store hosts.</summary>
    Task<List<ZoneInfo>> GetDeviceStoreZonesAsync();

    /// <summary>
    /// Show a specific layout on its page, when that page has just finished reloading.
    ///
    /// A prompt triggered from a tile in another zone resolves to the destination's LayoutId, but
    /// the layout it names isn't loaded yet at that moment — <see cref="ZoneLayoutViewModel"/>
    /// folds it onto the zone's default page and the A/B trigger does nothing. The prompt stores
    /// the layout to show instead, the host applies it in one place after every reload, and the
    /// cache rule keeps the loaded list coherent even where the renderer didn't reload at all.
    ///
    /// Every renderer implements the interface, so this default is only for hosts with no layouts.
    /// </summary>
    public void SelectLayoutAfterRefresh(string layoutId)
    {
    }
}
