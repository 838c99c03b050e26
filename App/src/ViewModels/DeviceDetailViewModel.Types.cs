using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;

namespace App.ViewModels;

/// <summary>One selectable page template on the Design tab.</summary>
public sealed record PageTemplate(string? Type, string Label, string Description);

/// <summary>A zone option for the Details "Assign to a floorplan zone" picker — shows the zone name plus its
/// store when one is known.</summary>
public sealed class ZoneAssignOption
{
    public ZoneAssignOption(ZoneInfo zone, string? storeName)
    {
        Zone = zone;
        // A blank store name gives the zone name alone; a null zone name becomes an empty label.
        Label = string.IsNullOrWhiteSpace(storeName) ? zone.Name ?? "" : $"{zone.Name} ({storeName})";
    }
    public ZoneInfo Zone { get; }
    public string Label { get; }
    public override string ToString() => Label;
}

/// <summary>One company logo on the Design tab's picker: the raw SVG paired with a tinted thumbnail
/// preview. Preview is null when the SVG can't be loaded as a vector, in which case the list falls
/// back to the logo's name.</summary>
public sealed class ConciergeLogoOption
{
    private const string ThumbTint = "#8A8A8A";

    public ConciergeLogoOption(DesignLogo model)
    {
        Id = model.Id;
        Name = model.Name;
        RawSvg = model.Svg;
        try
        {
            // "currentColor" is swapped for a fixed grey so single-colour logos are visible in the
            // thumbnail. Any load failure leaves Preview null, and the list shows Name through
            // ToString.
            Preview = new SvgImage { Source = SvgSource.LoadFromSvg(model.Svg.Replace("currentColor", ThumbTint)) };
        }
        catch
        {
            Preview = null;
        }
    }

    public string Id { get; }
    public string Name { get; }
    public string RawSvg { get; }
    public SvgImage? Preview { get; }
    public override string ToString() => Name;
}

/// <summary>One named accent color on the Design tab's swatch strip (--accent, --accent-strong,
/// --accent-soft, --bg, --ink, --border) taken from the preview's palette.</summary>
public sealed record DesignSwatch(string Name, string Hex)
{
    /// <summary>
    /// Sets the chip order; palette entries under any other name never appear.
    /// </summary>
    public static readonly string[] Order = { "--accent", "--accent-strong", "--accent-soft", "--bg", "--ink", "--border" };
}

/// <summary>One row in the Details tab's "Enable kiosk product" list: a kiosk product the device can
/// be programmed with. <see cref="Kind"/> is the product; <see cref="Label"/> the visible name.</summary>
public sealed class KioskProductOption
{
    private KioskProductOption(KioskKind kind, string label)
    {
        Kind = kind;
        Label = label;
    }

    public KioskKind Kind { get; }
    public string Label { get; }

    /// <summary>Options in display order.</summary>
    public static IReadOnlyList<KioskProductOption> All { get; } =
    [
        new(KioskKind.Visitation, "Visitor kiosk"),
        new(KioskKind.Signage, "Digital signage"),
        new(KioskKind.Concierge, "Concierge kiosk"),
    ];

    /// <summary>
    /// Accepts only the three kinds listed in All; any other kind throws from First.
    /// </summary>
    public static KioskProductOption For(KioskKind kind) => All.First(o => o.Kind == kind);

    public override string ToString() => Label;
}

/// <summary>
/// A configuration-History log row for the Details tab's History section: the shared
/// <see cref="DeviceHistoryEntry"/> with its type mapped through the shared Models.DeviceHistoryTypes token
/// map and its date/parts pre-formatted.
/// </summary>
public sealed class DeviceHistoryItem
{
    public DeviceHistoryItem(DeviceHistoryEntry entry)
    {
        TypeLabel = DeviceHistoryTypes.Label(entry.Type);
        Description = entry.Description ?? "";
        // A missing date gives empty text. Otherwise the date is shown in local time, with the
        // month abbreviation from the current culture.
        DateText = entry.Date?.ToLocalTime().ToString("d MMM yyyy") ?? "";
        PartsText = entry.AffectedModules is { Count: > 0 }
            ? "Parts: " + string.Join(", ", entry.AffectedModules)
            : "";
        // True exactly when at least one affected module was listed.
        HasParts = PartsText.Length > 0;
    }

    public string TypeLabel { get; }
    public string Description { get; }
    public string DateText { get; }
    public string PartsText { get; }
    public bool HasParts { get; }
}

/// <summary>A configuration-History filter/form dropdown option (form Type choices).</summary>
public sealed record HistoryTypeOption(string? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A canned Display-Settings option: the human <see cref="Label"/> and the raw <see cref="Value"/>
/// stored for the setting.</summary>
public sealed record SignageChoice(string Label, string Value);

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    private sealed partial class DesignApplyState
    {
        public DeviceDetailViewModel Owner;
        public List<DesignLogo> logos;
        public AppliedDesignResponse? applied;

        internal void ApplyDesignLogos()
        {
            string? appliedLogoId;
            string? pendingLogoId;
            // Autosave is held off while the list is rebuilt and the selection reassigned, so the
            // refresh itself never counts as a user edit to save.
            using (Owner.AutoSave.Suspend())
            {
                // Read the dirty flags and current picks before the baselines and selection below
                // are rewritten, since those writes change what the flags report.
                var logoWasDirty = Owner.DesignLogoDirty;
                pendingLogoId = Owner.SelectedLogo?.Id;
                var seedWasDirty = Owner.DesignSeedDirty;
                var seedColor = Owner.SeedColor;

                // The company's full logo catalog, each tinted for its own thumbnail, led by a
                // "Platform default" option.
                Owner.Logos.Clear();
                Owner.Logos.Add(new ConciergeLogoOption(new DesignLogo { Id = DefaultLogoId, Name = "Platform default" }));
                foreach (var logo in logos) Owner.Logos.Add(new ConciergeLogoOption(logo));

                appliedLogoId = applied?.LogoId;
                // An applied id that is no longer in the catalog falls back to the first option,
                // the "Platform default" entry added above.
                var onFile = !string.IsNullOrEmpty(appliedLogoId)
                    ? Owner.Logos.FirstOrDefault(l => l.Id == appliedLogoId) ?? Owner.Logos.FirstOrDefault()
                    : Owner.Logos.FirstOrDefault();
                // Baselines always come fresh off the wire (what's actually stored): a dirty
                // flow must keep reporting its own unsaved choice against the TRUE stored
                // state, or clicking Save after a failed attempt would look clean.
                Owner._baselineLogoId = onFile?.Id;
                Owner._baselineSeedColor = applied?.SeedColor;
                // A dirty pick survives the refresh only while its id is still in the catalog;
                // otherwise the selection drops back to the stored logo.
                Owner.SelectedLogo = logoWasDirty
                    ? Owner.Logos.FirstOrDefault(l => l.Id == pendingLogoId) ?? onFile
                    : onFile;

                // Without a dirty draft this takes the stored seed, which is null when nothing is
                // applied.
                Owner.SeedColor = seedWasDirty ? seedColor : applied?.SeedColor;
            }
        }
    }

    private sealed class LogoIdMatcher
    {
        public string? appliedLogoId;
        public string? pendingLogoId;

        internal bool MatchesAppliedLogo(ConciergeLogoOption l) => l.Id == appliedLogoId;

        internal bool MatchesPendingLogo(ConciergeLogoOption l) => l.Id == pendingLogoId;
    }

    private sealed class PreviewSwatchLoader
    {
        public DeviceDetailViewModel Owner;
        public DesignPreviewResponse preview;

        internal void RefreshPreviewSwatches()
        {
            // The preview's accent set as chips, in Order.
            Owner.DesignPreviewSwatches.Clear();
            // Walking Order rather than the palette keeps the chips in a fixed order. Names
            // missing from the palette are skipped, and a null palette gives no chips.
            foreach (var name in DesignSwatch.Order)
                if (preview.Palette is { } palette && palette.TryGetValue(name, out var hex))
                    Owner.DesignPreviewSwatches.Add(new DesignSwatch(name, hex));
            Owner.UpdateSelectedLogoPreview();
        }
    }

    private sealed class DeviceMeshResolver
    {
        public FloorplanCatalogRead read;
        public string deviceType;

        internal (DeviceDesignMatch, DeviceMeshGeometry?, string?) ResolveDeviceMesh()
        {
            var match = DeviceDesignPreview.Find(read, deviceType);
            // With no asset there is nothing to mesh, so neither geometry nor an error is
            // returned.
            if (match.Asset is null) return (match, null, null);

            try
            {
                // Only ArgumentException is turned into an error message; any other exception
                // propagates to the caller.
                return (match, DeviceDesignPreview.Mesh(match.Asset), null);
            }
            catch (ArgumentException ex)
            {
                // Unusable asset geometry — surface the error alongside the match.
                return (match, null, ex.Message);
            }
        }
    }

    private sealed class ZoneOptionsLoader
    {
        public List<ZoneInfo> zones;
        public DeviceDetailViewModel Owner;

        internal void RefreshZoneOptions()
        {
            using (Owner.AutoSave.Suspend())
            {
                Owner.ZoneOptions.Clear();
                foreach (var zone in zones) Owner.ZoneOptions.Add(zone);

                // Re-find the device's current zone by id, keeping a picker choice made while the
                // list was loading — and only while the baseline store is still the selected one.
                if (Owner.SelectedZoneOption is null && !string.IsNullOrEmpty(Owner._baselineZoneId)
                    && string.Equals(Owner.SelectedStoreOption?.Id, Owner._baselineStoreId, StringComparison.OrdinalIgnoreCase))
                    Owner.SelectedZoneOption = Owner.ZoneOptions.FirstOrDefault(z => z.Id == Owner._baselineZoneId);
            }
        }
    }

    private sealed class LoadedContentApplier
    {
        public DeviceDetailViewModel Owner;
        public List<ConciergeLayout> layouts;
        public List<ConciergePage> pages;

        internal void ApplyLayoutsAndPages() => Owner.ApplyLoadedContent(layouts, pages);
    }

    private sealed class ContentTemplateLoader
    {
        public DeviceDetailViewModel Owner;
        public List<ConciergeContentTemplate> contentTemplates;

        internal void RefreshContentTemplates()
        {
            Owner.ContentTemplates.Clear();
            // The reset entry leads the list.
            Owner.ContentTemplates.Add(new ConciergeContentTemplate
            {
                Id = ResetSentinelId,
                Name = "None — clear authored content",
                Description = "Remove every authored layout & page; kiosks drop to the default",
            });
            foreach (var t in contentTemplates) Owner.ContentTemplates.Add(t);
        }
    }

    private sealed class UiTemplateLoader
    {
        public DeviceDetailViewModel Owner;
        public List<ConciergeUiTemplate> uiTemplates;

        internal void RefreshUiTemplates()
        {
            string? pendingId;
            using (Owner.AutoSave.Suspend())
            {
                // The draft survives a refetch.
                pendingId = Owner.UiTemplateDirty ? Owner.SelectedUiTemplate?.Id : null;
                Owner.UiTemplates.Clear();
                // The reset entry leads the list.
                Owner.UiTemplates.Add(new ConciergeUiTemplate
                {
                    Id = ResetSentinelId,
                    Name = "Platform default",
                    Description = "The built-in kiosk UI (no tenant override)",
                });
                foreach (var t in uiTemplates) Owner.UiTemplates.Add(t);

                // With no template flagged IsApplied, this is the "Platform default" reset entry
                // that leads the list.
                var applied = Owner.UiTemplates.FirstOrDefault(t => t.IsApplied)
                              ?? Owner.UiTemplates.FirstOrDefault(); // nothing applied -> the first entry
                // Baselines always come fresh off the wire (applied state): a dirty flow
                // keeps reporting its own unsaved pick against the TRUE applied state.
                Owner._baselineUiTemplateId = applied?.Id;
                // Ordinal match on id; a draft whose template vanished from the refetch yields
                // null and the applied entry is selected.
                var draft = pendingId is null ? null : Owner.UiTemplates.FirstOrDefault(t => string.Equals(t.Id, pendingId, StringComparison.Ordinal));
                Owner.SelectedUiTemplate = draft ?? applied;
            }
        }

    }

    private sealed class UiTemplateIdMatcher
    {
        public string? pendingId;

        internal bool MatchesPendingTemplate(ConciergeUiTemplate t) => string.Equals(t.Id, pendingId, StringComparison.Ordinal);
    }

    private async Task ApplyPageSaveResultAsync(SignageDesignerSaveResult result)
    {
        // FlowCreated: the device had no flow and one was just built from the page — adopt that
        // flow id and its screen config version.
        var registered = RegisteredScreen;
        // The flow is adopted only when a screen is registered, a flow was created and an id came
        // back; any other result leaves RegisteredScreen untouched.
        if (registered is not null && result.FlowCreated && result.PlaylistId is not null)
        {
            // Held off so that replacing RegisteredScreen isn't treated as an edit and saved
            // again.
            using (AutoSave.Suspend())
            {
                // Without a ScreenConfigVersion in the result, the screen keeps its previous
                // config version.
                RegisteredScreen = registered with
                {
                    PlaylistId = result.PlaylistId,
                    ConfigVersion = result.ScreenConfigVersion ?? registered.ConfigVersion,
                };
            }
        }

        // Refresh the Playlists tab afterwards so it reflects the new/updated flow.
        await LoadSignageAsync();
        // Checked in this order: an updated page wins over a new flow, a new flow over adding to
        // an existing one; with no playlist id the page only reached the library.
        SignageStatusMessage = result.PageUpdated
            ? $"\"{result.Page.Name}\" was updated — screens showing it refresh within a minute."
            : result.FlowCreated
            ? $"\"{result.Page.Name}\" is on this screen — a new flow was created. Live within a minute."
            : result.PlaylistId is not null
            ? $"\"{result.Page.Name}\" was added to this screen's flow. Live within a minute."
            : $"\"{result.Page.Name}\" was saved to the page library.";
    }
}
