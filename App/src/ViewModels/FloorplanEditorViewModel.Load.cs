/*
 * Chooses one of three ways to load the floor plan: restore a newer bridge draft, create a blank
 * layout when a new store has no model, or load the stored model alone. A missing model on an
 * existing store stops both draft and plain paths. After each bridge await, a true
 * Stale(generation) makes the method return false without further work. Failures go through Fail
 * and return false, while success adds the lost-edits note last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable,
    IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    /// <summary>
    /// Page-load restore sequence. An unseen draft from the bridge is restored over the store's
    /// model, or over a new layout when a new store has no model yet. Otherwise the layout is loaded
    /// from the model, or a new one is created. The load report's warnings are added to
    /// <paramref name="warnings"/> before the lost-edits note.
    /// </summary>
    private async Task<bool> LoadFloorplanAsync(int generation, List<PageLine> warnings)
    {
        StoreLayoutDocument document = _document
            ?? throw new InvalidOperationException("The store view has no floor plan to load.");
        Draft? draft = _bridge.LastDraft;
        // A draft counts only if its revision is above _discardedDraftRev, so a discarded draft is
        // not restored again.
        bool useCachedDraft = draft is not null && draft.Rev > _discardedDraftRev;
        bool noModel = string.IsNullOrEmpty(document.GlbBase64);

        BridgeResult<LoadReport> result;
        if (useCachedDraft)
        {
            if (noModel && !_isNew)
            {
                Fail(L("Floorplan_Editor_Error_NoModel"), false);
                return false;
            }

            result = noModel
                ? await _bridge.RestoreDraftOverNewLayoutAsync(draft!.LayoutJson, default)
                : await _bridge.LoadLayoutFromGlbAsync(document.GlbBase64, draft!.LayoutJson, default);
        }
        else
        {
            if (noModel)
            {
                if (!_isNew)
                {
                    Fail(L("Floorplan_Editor_Error_NoModel"), false);
                    return false;
                }

                BridgeResult<int> created = await _bridge.NewLayoutAsync(default);
                // The staleness check comes before the error check, so a superseded load reports
                // nothing.
                if (Stale(generation))
                    return false;
                if (!created.IsOk)
                {
                    Fail(F("Floorplan_Editor_Error_Load", Describe(created)), false);
                    return false;
                }

                // This path returns early, so the load-report warnings below never apply to a
                // blank layout.
                AddEditsLostWarning(null, warnings);
                return true;
            }

            result = await _bridge.LoadLayoutFromGlbAsync(document.GlbBase64, null, default);
        }

        if (Stale(generation))
            return false;

        if (!result.IsOk)
        {
            if (result.Code == "schema-mismatch")
            {
                // A schema mismatch sets both lock flags and clears ErrorMessage after Fail,
                // leaving the page locked with the notice.
                _loadLocked = true;
                PageLocked = true;
                Fail(L("Floorplan_Editor_Notice_SchemaMismatch"), false);
                ErrorMessage = null;
                return false;
            }

            // The key tells a failed draft restore apart from a failed plain load.
            Fail(F(useCachedDraft ? "Floorplan_Editor_Error_DraftRestore" : "Floorplan_Editor_Error_Load",
                Describe(result)), false);
            return false;
        }

        foreach (LoadWarning warning in result.Value?.Warnings ?? Array.Empty<LoadWarning>())
        {
            // Warnings with blank text are dropped, and each remaining one gets its own PageLine.
            if (!string.IsNullOrWhiteSpace(warning.Text))
                warnings.Add(new PageLine(new LoadWarning[] { warning }, null));
        }

        bool draftKept = false;
        if (useCachedDraft)
        {
            LoadReport? report = result.Value;
            // If the report is null, the draft still counts as kept. It counts as discarded only
            // when a warning has code "draft-discarded".
            bool draftDiscarded = report is not null && report.Warnings.Any(w => w.Code == "draft-discarded");
            draftKept = !draftDiscarded;
        }

        AddEditsLostWarning(draftKept ? draft : null, warnings);
        return true;
    }
}
