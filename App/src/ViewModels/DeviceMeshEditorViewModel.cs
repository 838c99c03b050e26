using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using App.Localization;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Localizer = App.Localization.Localizer;

namespace App.ViewModels;

/// <summary>
/// Interactive triangle-mesh editor for one model part. Every applied operation
/// hands a new part definition to the apply callback given to the constructor.
/// </summary>
public sealed partial class DeviceMeshEditorViewModel : ObservableObject
{
    private readonly Func<DeviceModelPart, bool> _apply;
    private readonly Func<bool> _canEdit;
    private DeviceModelPart? _part;
    private bool _suppress;
    private bool _applying;
    private int _elementTabIndex;
    private int _faceToolIndex;
    private (string X, string Y, string Z) _vertexBaseline;

    /// <summary>The vertex rows, each with its zero-based index.</summary>
    public IReadOnlyList<DeviceMeshElementItem> Vertices { get; private set; } = [];

    /// <summary>The face rows, each with its zero-based index.</summary>
    public IReadOnlyList<DeviceMeshElementItem> Faces { get; private set; } = [];

    [ObservableProperty] private string _vertexXText = "";
    [ObservableProperty] private string _vertexYText = "";
    [ObservableProperty] private string _vertexZText = "";
    [ObservableProperty] private string _faceXText = "0";
    [ObservableProperty] private string _faceYText = "0";
    [ObservableProperty] private string _faceZText = "0";
    [ObservableProperty] private string _extrudeText = "10";

    public DeviceMeshEditorViewModel(
        Func<DeviceModelPart, bool> apply, Func<bool> canEdit)
    {
        _apply = apply;
        _canEdit = canEdit;
    }

    /// <summary>The mesh loaded for editing; null when no mesh is assigned.</summary>
    public DeviceMeshGeometry? Geometry { get; private set; }

    /// <summary>True exactly when the editor has a mesh to inspect.</summary>
    public bool HasGeometry => Geometry is not null;

    /// <summary>True for the vertex tab and false for the face tab.</summary>
    public bool IsVertexMode => ElementTabIndex == 0;

    /// <summary>Which element editor is active: "vertex" or "face".</summary>
    public string SelectionMode => IsVertexMode ? "vertex" : "face";

    /// <summary>True when the editor may be used at the moment.</summary>
    public bool FieldsEnabled => _canEdit() && HasGeometry;

    /// <summary>True when a sensible selection can happen.</summary>
    public bool CanSelect => FieldsEnabled && !HasUnappliedEdits;

    /// <summary>True when the draft differs from the current mesh.</summary>
    public bool HasUnappliedEdits => HasGeometry && (HasVertexDraft || HasFaceDraft);

    private bool HasVertexDraft =>
        _selectedVertexIndex >= 0 &&
        (VertexXText != _vertexBaseline.X || VertexYText != _vertexBaseline.Y ||
         VertexZText != _vertexBaseline.Z);

    /// <summary>
    /// Only the exact text "0" counts as no offset; "0.0" is a draft.
    /// </summary>
    private bool HasOffsetDraft => FaceXText != "0" || FaceYText != "0" || FaceZText != "0";

    /// <summary>
    /// "10" is the default extrude distance written by Load and Reset.
    /// </summary>
    private bool HasFaceDraft => _selectedFaceIndex >= 0 &&
                                 (HasOffsetDraft || ExtrudeText != "10");

    /// <summary>True when applying the vertex draft is a change.</summary>
    public bool CanApplyVertex =>
        FieldsEnabled && IsVertexMode && _selectedVertexIndex >= 0 && HasVertexDraft;

    /// <summary>True when applying the face offset is a change.</summary>
    public bool CanMoveFace =>
        FieldsEnabled && !IsVertexMode && _selectedFaceIndex >= 0 && HasOffsetDraft;

    /// <summary>
    /// True when extruding is possible; an offset draft must be applied or
    /// cleared first so the action cannot be ambiguous.
    /// </summary>
    public bool CanExtrudeFace =>
        FieldsEnabled && !IsVertexMode && _selectedFaceIndex >= 0 && !HasOffsetDraft;

    /// <summary>True when a topology operation can proceed.</summary>
    public bool CanChangeTopology =>
        FieldsEnabled && !IsVertexMode && _selectedFaceIndex >= 0 && !HasUnappliedEdits;

    /// <summary>Deleting is disallowed when it would empty the mesh.</summary>
    public bool CanDeleteFace => CanChangeTopology && (Geometry?.Faces.Count ?? 0) > 1;

    /// <summary>Localized count of both sequences.</summary>
    public string CountsText => Localizer.Instance.Format(
        "DeviceMesh_Counts", Vertices.Count, Faces.Count);

    /// <summary>The last operation error, already localized and substituted.</summary>
    public string? ErrorMessage => _errorKey is { } key
        ? Localizer.Instance.Format(key, _errorArguments)
        : null;

    /// <summary>The selected face's vertices, one-based for reading.</summary>
    public string? SelectedFaceText => Geometry is null || _selectedFaceIndex < 0
        ? ""
        : Localizer.Instance.Format(
            "DeviceMesh_FaceVertices", Geometry.Faces[_selectedFaceIndex].A + 1,
            Geometry.Faces[_selectedFaceIndex].B + 1,
            Geometry.Faces[_selectedFaceIndex].C + 1);

    /// <summary>One-based readable text for the selected element.</summary>
    public string? SelectedElementText => IsVertexMode
        ? _selectedVertexIndex < 0 ? "" : Localizer.Instance.Format(
            "DeviceMesh_Vertex", _selectedVertexIndex + 1)
        : _selectedFaceIndex < 0
            ? ""
            : Localizer.Instance.Format("DeviceMesh_Face", _selectedFaceIndex + 1);

    /// <summary>The face tool index, 0 to 2. It changes only for a clean draft.</summary>
    public int FaceToolIndex
    {
        get => _faceToolIndex;
        set
        {
            if (value == _faceToolIndex || value is < 0 or > 2)
            {
                return;
            }
            if (HasUnappliedEdits)
            {
                // Raised without a change so the bound tab control returns to the current tool.
                OnPropertyChanged();
                return;
            }

            _faceToolIndex = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The backing editing vertex, -1 when none is selected.</summary>
    private int _selectedVertexIndex = -1;

    /// <summary>The backing editing face, -1 when none is selected.</summary>
    private int _selectedFaceIndex = -1;

    /// <summary>
    /// The selected vertex. Selecting loads the draft and requires a clean draft
    /// to switch away; an invalid index is ignored.
    /// </summary>
    public int SelectedVertexIndex
    {
        get => _selectedVertexIndex;
        set
        {
            if (value == _selectedVertexIndex)
            {
                return;
            }
            // A blocked change raises the notification again without storing the value, so the
            // bound list returns to the old selection. While _suppress is set the guard and the
            // draft reload are skipped.
            if (!_suppress && !CanSelect)
            {
                OnPropertyChanged();
                return;
            }
            // -1 is accepted and clears the selection. Anything outside -1 to Count-1 is dropped
            // without a notification.
            if (value < -1 || value >= Vertices.Count)
            {
                return;
            }
            _selectedVertexIndex = value;
            OnPropertyChanged();
            if (!_suppress)
            {
                LoadVertexDraft();
            }
        }
    }

    /// <summary>The selected face; an invalid index is ignored.</summary>
    public int SelectedFaceIndex
    {
        get => _selectedFaceIndex;
        set
        {
            if (value == _selectedFaceIndex)
            {
                return;
            }
            if (!_suppress && !CanSelect)
            {
                OnPropertyChanged();
                return;
            }
            if (value < -1 || value >= Faces.Count)
            {
                return;
            }
            _selectedFaceIndex = value;
            OnPropertyChanged();
            // No draft is reloaded here, because the face fields hold an offset and a distance
            // that do not depend on the face.
            OnPropertyChanged(nameof(SelectedFaceText) );
            RefreshEnabled();
        }
    }

    /// <summary>The bottom-tab index; switching requires a clean draft.</summary>
    public int ElementTabIndex
    {
        get => _elementTabIndex;
        set
        {
            if (value == _elementTabIndex || value is < 0 or > 1)
            {
                return;
            }
            if (HasUnappliedEdits)
            {
                // Same snap-back as the tool index. The tab cannot change while a draft exists, so
                // a draft is never hidden.
                OnPropertyChanged();
                return;
            }
            _elementTabIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsVertexMode));
            OnPropertyChanged(nameof(SelectionMode));
            RefreshEnabled();
        }
    }

    /// <summary>The draft fields whose edits can hold unsaved work.</summary>
    private static readonly HashSet<string> DraftFields = new(StringComparer.Ordinal)
    {
        nameof(VertexXText), nameof(VertexYText), nameof(VertexZText),
        nameof(FaceXText), nameof(FaceYText), nameof(FaceZText), nameof(ExtrudeText),
    };

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Any typed change to a draft field clears the last error and re-evaluates every command.
        // This is skipped while _suppress is set, so loading or resetting fields in code triggers
        // neither.
        if (!_suppress && e.PropertyName is { } name && DraftFields.Contains(name))
        {
            ClearError();
            OnPropertyChanged(nameof(HasUnappliedEdits));
            RefreshEnabled();
        }
    }

    /// <summary>
    /// Loads the part to edit and parses its mesh, if any. When the part is
    /// reloaded during its own apply round-trip the selection is kept, clamped
    /// to the new topology; otherwise the first elements are selected.
    /// </summary>
    public void Load(DeviceModelPart? part)
    {
        // Read the selection before it is reset below. Only a reload that happens inside
        // ApplyOperation's call to the apply callback keeps it; any other load starts again from
        // the first vertex and face.
        var hadSelection = _applying ? SelectedVertexIndex : 0;
        var hadFace = _applying ? SelectedFaceIndex : 0;
        _suppress = true;
        _part = part;
        Geometry = null;
        _selectedVertexIndex = _selectedFaceIndex = -1;
        // Cleared before parsing so that only a failure of this part's mesh is shown.
        ClearError();
        if (part is not null)
        {
            try
            {
                Geometry = DeviceModelMeshEditor.Inspect(part);
            }
            catch (ArgumentException exception)
            {
                SetError("DeviceMesh_Error", exception.Message);
            }
        }

        RefreshItems();
        // Keep a carried selection inside the new topology. For example, face 7 selected and one
        // of eight faces deleted leaves seven faces, so face 6 is selected.
        _selectedVertexIndex = Vertices.Count is 0
            ? -1 : Math.Clamp(hadSelection, 0, Vertices.Count - 1);
        _selectedFaceIndex = Faces.Count is 0
            ? -1 : Math.Clamp(hadFace, 0, Faces.Count - 1);
        // These writes run while _suppress is set, so the override below does not clear an error
        // that Inspect has just reported. The defaults must match HasFaceDraft, Reset and the
        // field initializers, or a fresh load would count as unapplied.
        FaceXText = FaceYText = FaceZText = "0";
        ExtrudeText = "10";
        SetVertexTexts();
        _suppress = false;
        OnPropertyChanged(nameof(Geometry));
        OnPropertyChanged(nameof(SelectedVertexIndex));
        OnPropertyChanged(nameof(SelectedFaceIndex));
        OnPropertyChanged(nameof(SelectedFaceText));
        OnPropertyChanged(nameof(HasUnappliedEdits));
        RefreshEnabled();
    }

    private void RefreshItems()
    {
        // Labels are one-based, and the row index is the zero-based Id.
        Vertices = Geometry?.Vertices.Select(v => new DeviceMeshElementItem(
            v.Id, Localizer.Instance.Format("DeviceMesh_Vertex", v.Id + 1))).ToArray()
            ?? [];
        Faces = Geometry?.Faces.Select(f => new DeviceMeshElementItem(
            f.Id, Localizer.Instance.Format("DeviceMesh_Face", f.Id + 1))).ToArray() ?? [];
        OnPropertyChanged(nameof(Vertices));
        OnPropertyChanged(nameof(Faces));
        OnPropertyChanged(nameof(CountsText));
    }

    /// <summary>Refreshes the sequence index labels in the selected language.</summary>
    public void RefreshLocalization()
    {
        RefreshItems();
        OnPropertyChanged(nameof(SelectedFaceText));
        OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <summary>Recomputes dependent properties and command availability.</summary>
    public void RefreshEnabled()
    {
        OnPropertyChanged(nameof(SelectedElementText));
        OnPropertyChanged(nameof(HasGeometry));
        OnPropertyChanged(nameof(FieldsEnabled));
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(CanApplyVertex));
        OnPropertyChanged(nameof(CanMoveFace));
        OnPropertyChanged(nameof(CanExtrudeFace));
        OnPropertyChanged(nameof(CanChangeTopology));
        OnPropertyChanged(nameof(CanDeleteFace));
        ApplyVertexCommand.NotifyCanExecuteChanged();
        MoveFaceCommand.NotifyCanExecuteChanged();
        ExtrudeFaceCommand.NotifyCanExecuteChanged();
        SubdivideFaceCommand.NotifyCanExecuteChanged();
        DeleteFaceCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
    }

    private void SetVertexTexts()
    {
        var position = Geometry is not null && _selectedVertexIndex >= 0
            ? Geometry.Vertices[_selectedVertexIndex].Position
            : Vector3.Zero;
        VertexXText = Format(position.X);
        VertexYText = Format(position.Y);
        VertexZText = Format(position.Z);
        // The baseline is the formatted text and not the float, so a freshly loaded vertex never
        // counts as a draft.
        _vertexBaseline = (VertexXText, VertexYText, VertexZText);
    }

    private void LoadVertexDraft()
    {
        // Suppression stops the three field writes from each refreshing; one refresh follows
        // instead.
        _suppress = true;
        SetVertexTexts();
        _suppress = false;
        ClearError();
        OnPropertyChanged(nameof(HasUnappliedEdits));
        RefreshEnabled();
    }

    [RelayCommand(CanExecute = nameof(CanApplyVertex))]
    private void ApplyVertex()
    {
        // The condition is checked again because the command can run before its CanExecute state
        // is refreshed.
        if (!CanApplyVertex || !ReadVector(VertexXText, VertexYText, VertexZText,
                out var point))
        {
            return;
        }
        var before = Geometry!.Vertices[_selectedVertexIndex].Position;
        // Unchanged fields keep the exact stored float. The text holds only three decimals of
        // millimetres, so 0.0123456 m shows as "12.346" and would come back as 0.012346 m.
        if (VertexXText == _vertexBaseline.X)
        {
            point.X = before.X;
        }
        if (VertexYText == _vertexBaseline.Y)
        {
            point.Y = before.Y;
        }
        if (VertexZText == _vertexBaseline.Z)
        {
            point.Z = before.Z;
        }
        ApplyOperation(part => DeviceModelMeshEditor.MoveVertex(
            part, _selectedVertexIndex, point));
    }

    [RelayCommand(CanExecute = nameof(CanMoveFace))]
    private void MoveFace()
    {
        if (!CanMoveFace || !ReadVector(FaceXText, FaceYText, FaceZText, out var offset))
        {
            return;
        }
        ApplyOperation(part => DeviceModelMeshEditor.MoveFace(
            part, _selectedFaceIndex, offset));
    }

    [RelayCommand(CanExecute = nameof(CanExtrudeFace))]
    private void ExtrudeFace()
    {
        if (!CanExtrudeFace || !ReadNumber(ExtrudeText, out var distance))
        {
            return;
        }
        // Anything below 1e-6 m (0.001 mm) counts as zero. Typing "0.0005" is rejected.
        if (Math.Abs(distance) < 1e-6)
        {
            SetError("DeviceMesh_ExtrudeZero");
            return;
        }
        ApplyOperation(part => DeviceModelMeshEditor.ExtrudeFace(
            part, _selectedFaceIndex, distance));
    }

    [RelayCommand(CanExecute = nameof(CanChangeTopology))]
    private void SubdivideFace()
    {
        if (CanChangeTopology)
        {
            ApplyOperation(part => DeviceModelMeshEditor.SubdivideFace(
                part, _selectedFaceIndex));
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteFace))]
    private void DeleteFace()
    {
        if (CanDeleteFace)
        {
            ApplyOperation(part => DeviceModelMeshEditor.DeleteFace(
                part, _selectedFaceIndex));
        }
    }

    [RelayCommand(CanExecute = nameof(HasUnappliedEdits))]
    private void Reset()
    {
        // Restores the loaded vertex and the face defaults without clearing the error once per
        // field.
        _suppress = true;
        SetVertexTexts();
        FaceXText = FaceYText = FaceZText = "0";
        ExtrudeText = "10";
        _suppress = false;
        ClearError();
        OnPropertyChanged(nameof(HasUnappliedEdits));
        RefreshEnabled();
    }

    private void ApplyOperation(Func<DeviceModelPart, DeviceModelPart> operation)
    {
        if (!FieldsEnabled || _part is null)
        {
            return;
        }
        try
        {
            // The operation runs before _applying is set. The flag covers only the callback, which
            // may call Load on the same editor, and finally clears it even when that call throws.
            var updated = operation(_part);
            _applying = true;
            var applied = _apply(updated);
            // A rejected apply leaves any earlier error in place.
            if (applied)
            {
                ClearError();
            }
        }
        catch (ArgumentException exception)
        {
            SetError("DeviceMesh_Error", exception.Message);
        }
        finally
        {
            _applying = false;
        }
    }

    private bool ReadVector(string x, string y, string z, out Vector3 vector)
    {
        vector = default;
        // Parsing stops at the first bad field, which reports the error. The vector is then left
        // at its default.
        if (!ReadNumber(x, out var right) || !ReadNumber(y, out var up) ||
            !ReadNumber(z, out var depth))
        {
            return false;
        }
        vector = new Vector3((float)right, (float)up, (float)depth);
        return true;
    }

    private bool ReadNumber(string text, out double metres)
    {
        metres = 0;
        var number = text.Trim();
        // The && conditions group before the ||, so text fails only when both cultures reject it,
        // or when it is not finite, or when it lies outside ±50,000 mm. The current culture is
        // tried first, so "1,5" under a comma-decimal culture means 1.5 mm. On failure the error
        // is set and metres stays 0.
        if (!double.TryParse(number, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var millimetres) &&
            !double.TryParse(number, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out millimetres) ||
            !double.IsFinite(millimetres) || millimetres is < -50_000 or > 50_000)
        {
            SetError("DeviceMesh_NumberError");
            return false;
        }
        // Fields are millimetres but the mesh is metres: "1500" becomes 1.5.
        metres = millimetres / 1000.0;
        return true;
    }

    /// <summary>
    /// Shows up to three decimals of millimetres in the current culture. For example, 0.25f becomes
    /// "250".
    /// </summary>
    private static string Format(float metres) =>
        (metres * 1000.0).ToString("0.###",
            System.Globalization.CultureInfo.CurrentCulture);

    private void SetError(string key, params object?[] arguments)
    {
        _errorKey = key;
        _errorArguments = arguments;
        OnPropertyChanged(nameof(ErrorMessage));
    }

    private void ClearError()
    {
        _errorKey = null;
        OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <summary>The last operation error's localization key, null when clear.</summary>
    private string? _errorKey;

    /// <summary>The arguments of the last error.</summary>
    private object?[] _errorArguments = [];
}

/// <summary>A localized list row pairing a zero-based index with its one-based text.</summary>
/// <param name="Index">The zero-based mesh index.</param>
/// <param name="Name">The one-based readable name.</param>
public readonly record struct DeviceMeshElementItem(int Index, string Name);
