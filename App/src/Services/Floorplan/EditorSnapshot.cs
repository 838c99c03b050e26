using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;

namespace App.Services.Floorplan;

// ── EditorSnapshot ───────────────────────────────────────────────────
// State snapshot emitted by the WebGL editor WASM whenever something
// changes.
public sealed record EditorSnapshot(
    int Rev,
    int SavedRev,
    bool Dirty,
    bool CanUndo,
    bool CanRedo,
    bool HasFocus,
    int SelectionCount,
    string SelectionKind,
    int Walls,
    int Rooms,
    int Objects,
    bool Locked,
    string WebGlMode,
    IReadOnlyList<EditorNotice> Notices,
    // Omitted by the WASM when the app has no static/tycoon layout
    // (scenario maps) — the catalogue fields are then meaningless.
    bool HasLayout = true) {
    // Push-catalogue progress: how many assets are still decoding, and
    // which failed.
    public int AssetsPending { get; init; }
    /// <summary>
    /// Starts as an empty list, so a snapshot that never sets it reports no failures instead of
    /// null.
    /// </summary>
    public IReadOnlyList<RejectedAsset> AssetsFailed { get; init; } = Array.Empty<RejectedAsset>();
    // Static-sensor layer summary.
    public int DevicesCount { get; init; }
    public int DevicesUnlinked { get; init; }
    // LayoutDirty is omitted by the WASM when it equals Dirty — only a
    // dirtier tycoon level (layout-only edits) sends it explicitly.
    private readonly bool? _layoutDirty;
    /// <summary>
    /// Reads through to Dirty until a value is set explicitly, so Dirty true with LayoutDirty unset
    /// reports true, while an explicit false wins even when Dirty is true.
    /// </summary>
    public bool LayoutDirty { get => _layoutDirty ?? Dirty; init => _layoutDirty = value; }
    // Opaque to C# — sent by the WASM when it auto-saves into the Store.
    public EditorStoreState? Store { get; init; }
}
