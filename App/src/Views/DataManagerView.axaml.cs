/*
 * Keeps this view's two editor scroll viewers in step with whichever DataManagerViewModel is its
 * data context. It subscribes to the view model's property changes and scrolls the type or entry
 * editor back to the top when the edited type, the selected entry or a mode flag changes. The ids
 * of the open type and entry are remembered, so a change that keeps the same id leaves the
 * position alone.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using App.ViewModels;
using App.Models;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private DataManagerViewModel? _vm;
    private string? _openEntryId;
    private string? _openTypeId;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe from the previous view model so it stops driving this view once replaced.
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as DataManagerViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Seed the ids from the new view model so its already open entry and type don't trigger a
        // reset.
        _openEntryId = _vm?.SelectedObject?.Id;
        _openTypeId = _vm?.EditingType?.TypeId;
        // Before the first layout Bounds.Width is 0, so no width is passed yet.
        if (_vm != null && Bounds.Width > 0)
            _vm.UpdateForContentWidth(Bounds.Width);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm == null) return;
        switch (e.PropertyName)
        {
            case nameof(DataManagerViewModel.EditingType):
                // Both ids may be null, so closing the editor also counts as a change and resets
                // the offset.
                if (_vm.EditingType?.TypeId != _openTypeId)
                {
                    _openTypeId = _vm.EditingType?.TypeId;
                    TypeEditorScroll.Offset = default;
                }
                break;
            case nameof(DataManagerViewModel.IsNewType):
            case nameof(DataManagerViewModel.IsLibraryOpen):
                TypeEditorScroll.Offset = default;
                break;
            case nameof(DataManagerViewModel.IsChoosingType):
                EntryEditorScroll.Offset = default;
                break;
            case nameof(DataManagerViewModel.SelectedObject):
                if (_vm.SelectedObject?.Id != _openEntryId)
                {
                    _openEntryId = _vm.SelectedObject?.Id;
                    EntryEditorScroll.Offset = default;
                }
                break;
        }
    }
}
