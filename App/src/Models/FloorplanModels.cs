using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Localization;
using App.Services;
using App.Services.Floorplan;
using App.ViewModels;

namespace App.Models;

/// <summary>
/// One device type entry of the floorplan catalog. ConnectOnCreate is true unless a caller passes
/// false.
/// </summary>
public sealed record FloorplanCatalogType(
    string DeviceType,
    string Name,
    string Vendor,
    string Category,
    string ProductLine,
    string Model,
    bool ConnectOnCreate = true);

/// <summary>
/// External dependencies of <c>FloorplanDataViewModel</c> in one value. Production
/// defaults resolve the singletons at call time; tests inject their own behaviour.
/// </summary>
public sealed class FloorplanDataRequests
{
    /// <summary>Services handed to editors opened from the overview page.</summary>
    public FloorplanEditorServices? EditorServices { get; init; }

    /// <summary>Default resolves <c>ApiService.Instance</c> at call time.</summary>
    public Func<CancellationToken, Task<List<Store>>> GetStores { get; init; } =
        ct => ApiService.Instance.GetStoresAsync();

    /// <summary>Default resolves <c>ApiService.Instance</c> at call time.</summary>
    public Func<string, CancellationToken, Task<StoreLayoutList>> GetLayouts { get; init; } =
        (storeId, ct) => ApiService.Instance.GetStoreLayoutsAsync(storeId, ct);

    /// <summary>Default resolves <c>ApiService.Instance</c> at call time.</summary>
    public Func<string, CancellationToken, Task> Delete { get; init; } =
        (id, ct) => ApiService.Instance.DeleteStoreLayoutAsync(id, ct);

    /// <summary>"" before authentication.</summary>
    public Func<string> OrganizationId { get; init; } =
        () => AuthService.Instance.CurrentUser?.OrganizationId ?? "";

    /// <summary>The current organization generation of the signed-in session.</summary>
    public Func<int> OrganizationGeneration { get; init; } =
        () => AuthService.Instance.OrganizationGeneration;

    /// <summary>The current user's scopes; empty when nobody is signed in.</summary>
    public Func<IReadOnlyList<string>> Scopes { get; init; } =
        () => AuthService.Instance.CurrentUser?.Scopes ?? Array.Empty<string>();

    /// <summary>The current user's e-mail address, if any.</summary>
    public Func<string?> UserEmail { get; init; } =
        () => AuthService.Instance.CurrentUser?.Email;

    /// <summary>
    /// Edited-at reference for initiated documents.
    /// </summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    /// <summary>
    /// Hands a created view-model to the global navigation with its route title.
    /// </summary>
    public Action<FloorplanEditorViewModel> OpenEditor { get; init; } =
        editor => Services.NavigationService.Instance.NavigateTo(editor, editor.Route.Title);

    /// <summary>Navigates back in the global navigation.</summary>
    public Action GoBack { get; init; } =
        () => Services.NavigationService.Instance.GoBack();

    /// <summary>
    /// Whether the given page is the navigation's current page (reference identity).
    /// </summary>
    public Func<object?, bool> IsCurrentPage { get; init; } =
        page => ReferenceEquals(Services.NavigationService.Instance.CurrentPage, page);
}

/// <summary>
/// External dependencies of <c>FloorplanEditorViewModel</c> in one value. Production
/// defaults resolve the singletons at call time; tests inject their own behaviour.
/// </summary>
public sealed class FloorplanEditorServices
{
    /// <summary>Prefix of the editor's resource strings.</summary>
    public const string EditorStringPrefix = "FloorplanEditor_";

    /// <summary>The editor's resource keys, read once per process.</summary>
    private static string[]? _editorKeys;

    /// <summary>Editor bridge used by the editor view-model.</summary>
    public IFloorplanEditorBridge? Bridge { get; init; }

    /// <summary>
    /// Reads the floorplan device types and builds the catalog off the UI thread. An
    /// empty visible catalog drops the cached device type read.
    /// </summary>
    internal static async Task<FloorplanCatalogResult> LoadCatalogAsync(
        ApiService api,
        CancellationToken ct)
    {
        // Fails before any request is issued when no API instance is given.
        ArgumentNullException.ThrowIfNull(api);

        // ConfigureAwait(false) lets the rest continue on a pool thread; nothing below touches UI
        // state.
        var read = await api.GetFloorplanDeviceTypesAsync(ct).ConfigureAwait(false);

        // A token cancelled during the read stops here, before the build is queued. Task.Run's
        // token only prevents a start and does not interrupt Build once it runs.
        ct.ThrowIfCancellationRequested();
        // Building the catalog runs on the thread pool, so it never runs on the caller's UI
        // thread.
        var result = await Task.Run(
            () => FloorplanCatalog.Build(read.Entries, read.SkippedDocuments),
            ct).ConfigureAwait(false);
        // Without this, an empty visible catalog would stay cached and every reload would show the
        // same empty result. The empty result is still returned to the caller.
        if (result.VisibleCount == 0)
        {
            api.InvalidateFloorplanDeviceTypes();
        }

        return result;
    }

    /// <summary>
    /// Drops the cached device type read so a reload reads it again.
    /// </summary>
    internal static void DiscardCatalogRead(ApiService api)
    {
        // Same null check as the load, for callers that drop the cached read without loading.
        ArgumentNullException.ThrowIfNull(api);
        api.InvalidateFloorplanDeviceTypes();
    }

    /// <summary>
    /// Saves a file (suggested name and content) and returns whether it was saved.
    /// </summary>
    public Func<string?, byte[], Task<bool>> SaveFile { get; init; }

    /// <summary>The current language, with the pseudo-locale mapped to English.</summary>
    internal static string CurrentLanguageForPage()
    {
        // Any language other than the pseudo-locale passes through unchanged; "qps-Ploc" becomes
        // "en" for the page.
        var language = Localizer.Instance.CurrentLanguage;
        return language == "qps-Ploc" ? "en" : language;
    }

    /// <summary>
    /// The editor string dictionary (the <c>FloorplanEditor_</c> prefix only), keyed in
    /// ordinal order and resolved through the localizer.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> EditorStringsFromResources()
    {
        // Only the key set is cached. Values are resolved again on every call, so a language
        // switch shows in the next dictionary. Two first callers racing here can both enumerate;
        // each stores an equal array, so the race costs only a second read.
        var keys = _editorKeys;
        if (keys is null)
        {
            keys = EnumerateEditorKeys();
            _editorKeys = keys;
        }

        // The ordinal comparer keeps key order independent of the current culture.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            values[key] = Localizer.Instance[key];
        }

        return values;
    }

    private static string[] EnumerateEditorKeys()
    {
        // Only the invariant resource set is read, without parents, so the neutral resources
        // define the key set. A key present only in a culture-specific file is never listed.
        // createIfNotExists loads the set if the manager has not loaded it yet.
        var set = new System.Resources.ResourceManager("App.Localization.Strings", typeof(Localizer).Assembly).GetResourceSet(
            System.Globalization.CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: false);
        // A missing set yields an empty array rather than null. Both the prefix match and the sort
        // are ordinal.
        string[] keys = set is null
            ? []
            : [.. set.Cast<System.Collections.DictionaryEntry>()
                    .Select(entry => entry.Key as string)
                    .Where(key => key is not null && key.StartsWith(EditorStringPrefix, StringComparison.Ordinal))
                    .Select(key => key!)
                    .OrderBy(key => key, StringComparer.Ordinal)];
        // The empty array is non-null, so callers cache it like any other key set. Apart from a
        // race between first callers, this error is logged once and the resources are not searched
        // again.
        if (keys.Length == 0)
        {
            AppLog.Instance.Error("FloorplanEditor", "No 'FloorplanEditor_*' resources were found: the editor page will show English in every language.");
        }

        return keys;
    }

    /// <summary>The cached production key set.</summary>
    internal static IReadOnlyList<string> EditorKeys()
        => _editorKeys ??= EnumerateEditorKeys();

    /// <summary>
    /// Reads the zones of a store in an organization.
    /// </summary>
    public Func<string, string, CancellationToken, Task<IReadOnlyList<ZoneInfo>>> Zones { get; init; } =
        (organizationId, storeId, ct) => ApiService.Instance.GetFloorplanZonesAsync(organizationId, storeId, ct);

    /// <summary>
    /// Creates a zone in an organization.
    /// </summary>
    public Func<string, ZoneInfo, CancellationToken, Task<ZoneInfo>> CreateZone { get; init; } =
        (organizationId, zone, ct) => ApiService.Instance.CreateFloorplanZoneAsync(organizationId, zone, ct);

    /// <summary>
    /// Whether the current user's scopes allow creating zones.
    /// </summary>
    public Func<bool> CanCreateZones { get; init; } =
        () => FloorplanZoneService.CanCreate(Services.AuthService.Instance.CurrentUser?.Scopes);

    /// <summary>
    /// Saves a layout and returns the stored document.
    /// </summary>
    public Func<StoreLayoutDocument, CancellationToken, Task<StoreLayoutDocument>> Save { get; init; } =
        (document, ct) => ApiService.Instance.SaveStoreLayoutAsync(document, ct);

    /// <summary>
    /// Deletes a layout.
    /// </summary>
    public Func<string, CancellationToken, Task> Delete { get; init; } =
        (id, ct) => ApiService.Instance.DeleteStoreLayoutAsync(id, ct);

    /// <summary>
    /// Reads the plan of a store in an organization.
    /// </summary>
    public Func<string, string, CancellationToken, Task<StorePlanRead>> StorePlan { get; init; } =
        (organizationId, storeId, ct) => ApiService.Instance.GetStorePlanAsync(organizationId, storeId, ct);

    /// <summary>
    /// Saves a store plan and returns the stored document.
    /// </summary>
    public Func<StorePlanDocument, CancellationToken, Task<StorePlanDocument>> SaveStorePlan { get; init; } =
        (document, ct) => ApiService.Instance.SaveStorePlanAsync(document, ct);

    /// <summary>
    /// Reads the layouts of a store for the store view.
    /// </summary>
    public Func<string, string, CancellationToken, Task<StoreLayoutList>> StoreLayouts { get; init; } =
        (organizationId, storeId, ct) => ApiService.Instance.GetStoreLayoutsForStoreViewAsync(organizationId, storeId, ct);

    /// <summary>
    /// Timeout of the store plan read.
    /// </summary>
    public TimeSpan StoreContextTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>"" before authentication.</summary>
    public Func<string> OrganizationId { get; init; } =
        () => AuthService.Instance.CurrentUser?.OrganizationId ?? "";

    /// <summary>The current organization generation of the signed-in session.</summary>
    public Func<int> OrganizationGeneration { get; init; } =
        () => AuthService.Instance.OrganizationGeneration;

    /// <summary>The current user's scopes; empty when nobody is signed in.</summary>
    public Func<IReadOnlyList<string>> Scopes { get; init; } =
        () => AuthService.Instance.CurrentUser?.Scopes ?? Array.Empty<string>();

    /// <summary>
    /// Loads the device type catalog; the default resolves the <see cref="ApiService"/>
    /// singleton at call time.
    /// </summary>
    public Func<CancellationToken, Task<FloorplanCatalogResult>> Catalog { get; init; } =
        ct => LoadCatalogAsync(ApiService.Instance, ct);

    /// <summary>
    /// Timeout of the catalog read.
    /// </summary>
    public TimeSpan CatalogTimeout { get; init; } = DefaultReadTimeout;

    /// <summary>
    /// Bounded wait for the editor assets.
    /// </summary>
    public TimeSpan AssetWaitTimeout { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>The asset readiness poll interval.</summary>
    public TimeSpan AssetPollInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Reads the devices of a store.
    /// </summary>
    public Func<string, CancellationToken, Task<FloorplanDeviceList>> Devices { get; init; } =
        (storeId, ct) => FloorplanDeviceService.ListAsync(ApiService.Instance, storeId, ct);

    /// <summary>
    /// Timeout of the device read.
    /// </summary>
    public TimeSpan DevicesTimeout { get; init; } = DefaultReadTimeout;

    /// <summary>
    /// Whether the current user's scopes allow creating devices.
    /// </summary>
    public Func<bool> CanCreateDevices { get; init; } =
        () => FloorplanDeviceService.CanCreate(Services.AuthService.Instance.CurrentUser?.Scopes);

    /// <summary>
    /// Creates a device.
    /// </summary>
    public Func<NewFloorplanDevice, CancellationToken, Task<CreatedFloorplanDevice>> CreateDevice { get; init; } =
        (device, ct) => FloorplanDeviceService.CreateAsync(ApiService.Instance, device, ct);

    /// <summary>
    /// Drops the cached catalog read so a reload reads it again.
    /// </summary>
    public Action DiscardCatalog { get; init; } =
        () => DiscardCatalogRead(ApiService.Instance);

    /// <summary>
    /// The editor string dictionary (the <c>FloorplanEditor_</c> prefix only).
    /// </summary>
    public Func<IReadOnlyDictionary<string, string>> EditorStrings { get; init; } =
        EditorStringsFromResources;

    /// <summary>The editor's theme values.</summary>
    public Func<IReadOnlyDictionary<string, object>> Theme { get; init; } = ThemeCss.Current;

    /// <summary>Default resolves the localizer's current language at call time.</summary>
    public Func<string> Language { get; init; } = CurrentLanguageForPage;

    /// <summary>
    /// Current time reference.
    /// </summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    /// <summary>
    /// The bridge's poll interval.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// A leave check's request bound.
    /// </summary>
    public TimeSpan LeaveCheckTimeout { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The bridge's default host-settle bound.
    /// </summary>
    public TimeSpan HostSettleTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Default timeout of the catalog and device reads.</summary>
    public static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(10);
}
