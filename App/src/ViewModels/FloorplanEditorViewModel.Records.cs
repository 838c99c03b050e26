/*
 * Connects the generated property-change hooks to state refreshes and declares private records for
 * restore handovers, notices and load results. Message and error changes re-raise derived
 * properties, while loading, dirty and host-availability changes call RefreshState; catalog and
 * store loading also update StartingText.
 */
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    partial void OnIsHostUnavailableChanged(bool value) => RefreshState();

    partial void OnErrorMessageChanged(string? value) => RaiseDerived();

    partial void OnStatusMessageChanged(string? value) => RaiseDerived();

    partial void OnIsWarningsDetailOpenChanged(bool value) => ShowWarnings();

    partial void OnIsReadingCatalogChanged(bool value) => OnPropertyChanged(nameof(StartingText));

    partial void OnStoreErrorChanged(string? value) => RaiseDerived();

    partial void OnIsLoadingStoreChanged(bool value)
    {
        OnPropertyChanged(nameof(StartingText));
        RefreshState();
    }

    partial void OnLayoutDirtyChanged(bool value) => RefreshState();

    partial void OnStorePlanDirtyChanged(bool value) => RefreshState();

    internal static readonly IReadOnlyList<string> AssetWarningCodes = ["unknown-asset", "export-skipped-asset"];

    /// <summary>
    /// Logs the reason as a warning and returns a handover carrying that reason, no value and no
    /// notices, while still passing on the context's kept items.
    /// </summary>
    private StoreHandOver HandOverUnavailable(string why, ref RestoreContext a)
    {
        AppLog.Instance.Warn(LogTag, "The store view of store " + _store.StoreId + " is not available: " + why);
        return new StoreHandOver(why, null, Array.Empty<Notice>(), a.kept);
    }

    private sealed record Notice(string Summary, string? Full = null)
    {
        /// <summary>
        /// Falls back to the summary when no full text was given.
        /// </summary>
        public string Detail => Full ?? Summary;
        /// <summary>
        /// Lets a plain string stand wherever a Notice is expected.
        /// </summary>
        public static implicit operator Notice(string summary) => new(summary);
    }

    private sealed record PageLine(IReadOnlyList<LoadWarning> Items, string? Text = null)
    {
        /// <summary>
        /// Without explicit text, joins the distinct item texts with spaces, so items A, A, B show
        /// as "A B".
        /// </summary>
        public string Display => Text ?? string.Join(" ", Items.Select(i => i.Text).Distinct());
    }

    private readonly record struct ReadResult<T>(T? Value, string? Problem, bool Cancelled) where T : class;

    private sealed record PendingLink(DeviceLink Link, string? TypeName);

    private sealed partial record StartUpReads(FloorplanCatalogResult Catalog, string? CatalogProblem, FloorplanDeviceList Devices, string? DevicesProblem, IReadOnlyList<ZoneInfo> Zones, string? ZonesProblem);
}
