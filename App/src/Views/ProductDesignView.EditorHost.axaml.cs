/*
 * Hosts the page chosen by FloorplanEditorView's DecideStart in PreviewHost, using its
 * CreateWebView, for a ProductDesignViewModel, and gives that view model a model-file picker.
 * Attaching, or a new DataContext, runs StartHost; detaching, or a different DataContext, runs
 * StopHost. _hosting keeps a host from being built twice. Unlike the floor plan view, StopHost
 * here always releases the RecreateHost and PickModel slots that still hold its own callbacks.
 * Recreate restarts only for the view model it stopped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using App.Services;
using App.Services.Embedded;
using App.Services.Floorplan;
using App.ViewModels;

namespace App.Views;

/// <summary>
/// The design page of a product type. The preview is the floor plan editor page in design mode,
/// hosted as the floor plan editor view hosts it: EmbeddedHostStart decides, a declined start shows
/// the composed notice, otherwise the web view's HostScriptRunner goes to the view model.
/// </summary>
public partial class ProductDesignView : UserControl
{
    /// <summary>The view model refuses bigger models; one byte more tells it the file went on.</summary>
    private const int ModelReadCap = 75000;

    private readonly Action _recreate;
    private readonly Func<Task<ModelPick?>> _pickModel;
    private ProductDesignViewModel? _vm;
    private HostScriptRunner? _runner;
    private bool _hosting;

    public ProductDesignView()
    {
        InitializeComponent();
        // The swatch and group-chip lists get their item panels and item templates in code from
        // ProductDesignViewBuilders. Each template call builds a new control.
        SwatchList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ProductDesignViewBuilders.BuildWrapPanelRoot(null!));
        SwatchList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProductDesignViewBuilders.BuildSwatchButton(null!));
        GroupChipList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ProductDesignViewBuilders.BuildWrapPanelRootAlternate(null!));
        GroupChipList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProductDesignViewBuilders.BuildSecondaryButton(null!));
        // _recreate and _pickModel are created once, so StopHost can recognize its own callbacks
        // in the view model's slots.
        _recreate = Recreate;
        _pickModel = PickModelAsync;
        AttachedToVisualTree += (_, _) => StartHost();
        DetachedFromVisualTree += (_, _) => StopHost();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Switching to another view model first removes the previous one's host. StartHost then
        // runs only when the view has a top level; otherwise the attach handler starts it.
        if (_vm is not null && !ReferenceEquals(_vm, DataContext)) StopHost();
        if (TopLevel.GetTopLevel(this) is not null) StartHost();
    }

    private void StartHost()
    {
        // _hosting stays true after a declined start. Only Recreate, or a detach followed by a
        // reattach, retries.
        if (_hosting || DataContext is not ProductDesignViewModel vm) return;
        _hosting = true;
        _vm = vm;
        vm.RecreateHost ??= _recreate;
        vm.PickModel ??= _pickModel;

        // Uses the same start decision and web view creation as FloorplanEditorView, with
        // PreviewHost as the host panel.
        var plan = FloorplanEditorView.DecideStart();
        if (!plan.CanCreate)
        {
            Decline(vm, plan.Reason, plan.Detail, plan.Bytes, plan.Limit);
            return;
        }

        try
        {
            var (raw, backend) = FloorplanEditorView.CreateWebView(PreviewHost, plan.Html!);
            if (raw is null)
            {
                Decline(vm, EmbeddedUnavailableReason.NoBackend, null);
                return;
            }
            _runner = new HostScriptRunner(raw, backend,
                message => AppLog.Instance.Warn("ProductDesign", message));
            vm.OnHostStatusChanged(new EmbeddedHostStatus(EmbeddedHostState.Created), _runner);
        }
        catch (Exception ex)
        {
            // Reflection failures from CreateWebView also land here. The partly built web view is
            // removed, and the innermost message becomes the detail.
            PreviewHost.Children.Clear();
            Decline(vm, EmbeddedUnavailableReason.CreationFailed, ex.GetBaseException().Message);
        }
    }

    private void StopHost()
    {
        var vm = _vm;
        if (vm is null) return;
        _hosting = false;
        _runner?.MarkDetached();
        _runner = null;
        PreviewHost.Children.Clear();
        HostNotice.IsVisible = false;
        // Detached carries no runner. The callback slots are released on every stop, but only
        // where they still hold this view's delegates.
        vm.OnHostStatusChanged(new EmbeddedHostStatus(EmbeddedHostState.Detached), null);
        if (vm.RecreateHost == _recreate) vm.RecreateHost = null;
        if (vm.PickModel == _pickModel) vm.PickModel = null;
        _vm = null;
    }

    private void Recreate()
    {
        // StopHost clears _vm, so it is captured first. With no host, or once that view model is
        // no longer the DataContext, nothing is started.
        var vm = _vm;
        StopHost();
        if (vm is not null && ReferenceEquals(vm, DataContext)) StartHost();
    }

    private void Decline(ProductDesignViewModel vm, EmbeddedUnavailableReason reason, string? detail,
                         long bytes = 0, int limit = 0)
    {
        // A missing detail becomes an empty string. The notice is shown, logged, and sent to the
        // view model as Unavailable.
        var notice = vm.HostTexts.Compose(reason, detail ?? "", bytes, limit);
        HostNoticeText.Text = notice;
        HostNotice.IsVisible = true;
        AppLog.Instance.Warn("ProductDesign", "The preview page is not hosted: " + notice);
        vm.OnHostStatusChanged(
            new EmbeddedHostStatus(EmbeddedHostState.Unavailable, reason, notice, detail), null);
    }

    private async Task<ModelPick?> PickModelAsync()
    {
        // Returns null when there is no storage provider that can open files, or when the user
        // picks nothing.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanOpen: true } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a 3D model",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("3D model (GLB)") { Patterns = ["*.glb"] }],
        });
        if (files.Count == 0) return null;
        await using var stream = await files[0].OpenReadAsync();
        // One byte past the cap is enough to tell whether the file is longer than the cap.
        var buffer = new byte[ModelReadCap + 1];
        var read = 0;
        // ReadAsync may return fewer bytes than asked for, so reading goes on until the buffer is
        // full or the stream ends.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) break;
            read += n;
        }
        // Returns at most ModelReadCap bytes plus a flag for a longer file. Example: an
        // 80,000-byte file fills all 75,001 bytes and gives 75,000 bytes and true. A 75,000-byte
        // file stops at end of stream and gives all of it and false.
        return new ModelPick(files[0].Name, buffer[..Math.Min(read, ModelReadCap)], read > ModelReadCap);
    }
}
