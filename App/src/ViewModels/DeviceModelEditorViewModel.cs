using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Assembles a device model from parts: start from a template or the design's own shape, drop
/// parts, edit one part's geometry, then hand the parts to the apply callback, which builds and
/// stores the model and returns null or the message to show.
/// </summary>
public sealed partial class DeviceModelEditorViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<DeviceModelPart>, string?> _apply;
    private readonly Func<bool> _canEdit;
    private IReadOnlyList<DeviceModelPart> _applied = [];
    private IReadOnlyList<DeviceModelTemplateRow>? _templates;

    public DeviceModelEditorViewModel(Func<IReadOnlyList<DeviceModelPart>, string?> apply, Func<bool> canEdit)
    {
        _apply = apply;
        _canEdit = canEdit;
        Mesh = new DeviceMeshEditorViewModel(ApplyMeshPart, () => CanEdit && SelectedPart is not null);
        Mesh.PropertyChanged += OnMeshChanged;
        Parts.CollectionChanged += (_, _) => OnPartsChanged();
    }

    public ObservableCollection<DeviceModelPartRow> Parts { get; } = new();

    /// <summary>The geometry editor for the selected part.</summary>
    public DeviceMeshEditorViewModel Mesh { get; }

    /// <summary>The starting designs; empty when the library cannot be read.</summary>
    public IReadOnlyList<DeviceModelTemplateRow> Templates => _templates ??= ReadTemplates();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UseTemplateCommand))]
    private DeviceModelTemplateRow? _selectedTemplate;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemovePartCommand))]
    private DeviceModelPartRow? _selectedPart;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>True while the part geometry editor owns the editing surface.</summary>
    [ObservableProperty]
    private bool _isGeometryEditing;

    /// <summary>True when the design holds an uploaded model, which is not split into parts.</summary>
    [ObservableProperty]
    private bool _hasModel;

    public bool CanEdit => _canEdit();

    public bool HasUnappliedEdits => !Parts.Select(p => p.Part).SequenceEqual(_applied) || Mesh.HasUnappliedEdits;

    /// <summary>
    /// Loads the design: its own shape at its size when it has no model, no parts when it has one.
    /// The starting design named like the device type is preselected.
    /// </summary>
    public void Load(string? modelBase64, double width, double depth, double height, string color, string shape, string? deviceTypeKey)
    {
        ErrorMessage = null;
        HasModel = !string.IsNullOrEmpty(modelBase64);
        IReadOnlyList<DeviceModelPart> parts = [];
        if (!HasModel)
        {
            try { parts = DeviceModelTemplates.CreateShape(shape, width, depth, height, color); }
            catch (ArgumentException exception) { ErrorMessage = exception.Message; }
        }
        _applied = parts;
        ReplaceParts(parts);
        SelectedTemplate = Templates.FirstOrDefault(t => string.Equals(t.Template.Id, deviceTypeKey, StringComparison.OrdinalIgnoreCase))
            ?? Templates.FirstOrDefault();
        IsGeometryEditing = false;
    }

    public void RefreshLocalization()
    {
        Mesh.RefreshLocalization();
        OnPropertyChanged(nameof(ErrorMessage));
    }

    public void RefreshEnabled()
    {
        OnPropertyChanged(nameof(CanEdit));
        UseTemplateCommand.NotifyCanExecuteChanged();
        RemovePartCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
        RevertCommand.NotifyCanExecuteChanged();
        Mesh.RefreshEnabled();
    }

    private bool CanUseTemplate() => CanEdit && SelectedTemplate is not null;

    [RelayCommand(CanExecute = nameof(CanUseTemplate))]
    private void UseTemplate()
    {
        if (SelectedTemplate is not { } row) return;
        try
        {
            ReplaceParts(row.Template.Parts);
            ErrorMessage = null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ErrorMessage = exception.Message;
        }
    }

    private bool CanRemovePart() => CanEdit && SelectedPart is not null && Parts.Count > 1;

    [RelayCommand(CanExecute = nameof(CanRemovePart))]
    private void RemovePart()
    {
        if (SelectedPart is { } part) Parts.Remove(part);
    }

    private bool CanApply() => CanEdit && Parts.Count > 0 && HasUnappliedEdits && !Mesh.HasUnappliedEdits;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        var parts = Parts.Select(p => p.Part).ToArray();
        ErrorMessage = _apply(parts);
        if (ErrorMessage is not null) return;
        _applied = parts;
        HasModel = true;
        OnPartsChanged();
    }

    private bool CanRevert() => HasUnappliedEdits;

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private void Revert()
    {
        ErrorMessage = null;
        ReplaceParts(_applied);
    }

    /// <summary>A geometry edit of the selected part is applied to the whole model at once.</summary>
    private bool ApplyMeshPart(DeviceModelPart updated)
    {
        var index = SelectedPart is { } selected ? Parts.IndexOf(selected) : -1;
        if (index < 0) return false;
        var parts = Parts.Select(p => p.Part).ToArray();
        parts[index] = updated;
        ErrorMessage = _apply(parts);
        if (ErrorMessage is not null) return false;
        _applied = parts;
        var row = new DeviceModelPartRow(updated);
        Parts[index] = row;
        SelectedPart = row;
        return true;
    }

    partial void OnSelectedPartChanged(DeviceModelPartRow? value)
    {
        if (IsGeometryEditing) Mesh.Load(value?.Part);
        Mesh.RefreshEnabled();
    }

    partial void OnIsGeometryEditingChanged(bool value) => Mesh.Load(value ? SelectedPart?.Part : null);

    private void ReplaceParts(IEnumerable<DeviceModelPart> parts)
    {
        Parts.Clear();
        foreach (var part in parts) Parts.Add(new DeviceModelPartRow(part));
        SelectedPart = Parts.FirstOrDefault();
    }

    private void OnPartsChanged()
    {
        OnPropertyChanged(nameof(HasUnappliedEdits));
        RemovePartCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
        RevertCommand.NotifyCanExecuteChanged();
    }

    private void OnMeshChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceMeshEditorViewModel.HasUnappliedEdits)) OnPartsChanged();
    }

    private IReadOnlyList<DeviceModelTemplateRow> ReadTemplates()
    {
        try { return DeviceModelTemplates.All.Select(t => new DeviceModelTemplateRow(t)).ToArray(); }
        catch (InvalidOperationException exception)
        {
            ErrorMessage = exception.Message;
            return [];
        }
    }
}

/// <summary>A class, not a record, so two equal parts stay two rows.</summary>
public sealed class DeviceModelPartRow(DeviceModelPart part)
{
    public DeviceModelPart Part { get; } = part;
    public string PartName => Part.Name;
}

public sealed record DeviceModelTemplateRow(DeviceModelTemplate Template)
{
    public string TemplateName => Template.Name;
}
