/*
 * Hosts the editor page in EditorHost while the view is attached to a FloorplanEditorViewModel.
 * Attaching to the visual tree, or receiving a new DataContext, runs StartHost. StartHost asks
 * DecideStart, then either shows a notice through Decline or builds a web view with CreateWebView
 * and hands a HostScriptRunner to the view model. Detaching, or switching view models, runs
 * StopHost, which removes the web view and reports Detached. The view fills the view model's
 * RecreateHost and SaveFile slots with its own callbacks and removes them only while they are
 * still its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using App.Services;
using App.Services.Embedded;
using App.ViewModels;

namespace App.Views;

/// <summary>
/// Hosts the floor plan editor page. The start decision is EmbeddedHostStart's; a declined start
/// shows the composed notice, otherwise a web view runs the page and its HostScriptRunner is handed
/// to the view model, whose bridge drives it.
/// </summary>
public partial class FloorplanEditorView : UserControl
{
    private const string PageUri = "avares://App/Assets/floorplan-editor.html";

    /// <summary>
    /// _recreate and _saveFile are created once, so StopHost can compare the view model's slots
    /// against these exact instances.
    /// </summary>
    private readonly Action _recreate;
    private readonly Func<string, byte[], Task<bool>> _saveFile;
    private FloorplanEditorViewModel? _vm;
    private HostScriptRunner? _runner;
    /// <summary>
    /// This stays true from StartHost until StopHost, even after a declined start. Repeated attach
    /// and DataContext events therefore neither build a second web view nor retry a declined start.
    /// </summary>
    private bool _hosting;

    public FloorplanEditorView()
    {
        InitializeComponent();
        _recreate = Recreate;
        _saveFile = SaveFileAsync;
        // The detach handler passes viewInTree false because the view is leaving the tree.
        AttachedToVisualTree += (_, _) => StartHost();
        DetachedFromVisualTree += (_, _) => StopHost(viewInTree: false);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A reused view handed another editor lets go of the previous one first.
        if (_vm is not null && !ReferenceEquals(_vm, DataContext)) StopHost(viewInTree: false);
        // Starts only when the view already has a top level; otherwise the AttachedToVisualTree
        // handler starts the host later.
        if (TopLevel.GetTopLevel(this) is not null) StartHost();
    }

    private void StartHost()
    {
        if (_hosting || DataContext is not FloorplanEditorViewModel vm) return;
        _hosting = true;
        _vm = vm;
        // ??= keeps a slot the view model already holds, such as one another view set.
        vm.RecreateHost ??= _recreate;
        vm.SaveFile ??= _saveFile;

        var plan = DecideStart();
        // A declined plan ends here with _hosting still true. Only Recreate, or a detach followed
        // by a reattach, tries again.
        if (!plan.CanCreate)
        {
            Decline(vm, plan.Reason, plan.Detail, plan.Bytes, plan.Limit);
            return;
        }

        try
        {
            // plan.Html is taken as set whenever CanCreate is true.
            var (raw, backend) = CreateWebView(EditorHost, plan.Html!);
            if (raw is null)
            {
                // A null script function means neither kind of web view exists in this process.
                Decline(vm, EmbeddedUnavailableReason.NoBackend, null);
                return;
            }
            _runner = new HostScriptRunner(raw, backend,
                message => AppLog.Instance.Warn("FloorplanEditor", message));
            // Created is reported together with the runner, which the view model's bridge uses
            // from here on.
            vm.OnHostStatusChanged(new EmbeddedHostStatus(EmbeddedHostState.Created), _runner);
        }
        catch (Exception ex)
        {
            // Reflection failures from CreateWebView, such as MissingMethodException, also land
            // here. Whatever was already added to the host is removed so no half-built web view
            // remains, and the innermost exception's message becomes the notice detail.
            EditorHost.Children.Clear();
            Decline(vm, EmbeddedUnavailableReason.CreationFailed, ex.GetBaseException().Message);
        }
    }

    private void StopHost(bool viewInTree)
    {
        var vm = _vm;
        if (vm is null) return;
        _hosting = false;
        // The runner is marked detached before the web view leaves the host, and the view model
        // then gets Detached with a null runner.
        _runner?.MarkDetached();
        _runner = null;
        EditorHost.Children.Clear();
        HostNotice.IsVisible = false;
        vm.OnHostStatusChanged(new EmbeddedHostStatus(EmbeddedHostState.Detached), null);

        // ClearsViewSeams decides whether this stop also gives back the RecreateHost and SaveFile
        // slots. When it returns false, _vm stays set as well.
        if (!FloorplanEditorViewModel.ClearsViewSeams(EmbeddedHostState.Detached, viewInTree)) return;
        // Only this view's own callbacks are removed; a slot another view filled stays in place.
        if (vm.RecreateHost == _recreate) vm.RecreateHost = null;
        if (vm.SaveFile == _saveFile) vm.SaveFile = null;
        _vm = null;
    }

    private void Recreate()
    {
        // Stopping with viewInTree true marks the view as still in the tree. StartHost then builds
        // a fresh host for the current DataContext.
        StopHost(viewInTree: true);
        StartHost();
    }

    private void Decline(FloorplanEditorViewModel vm, EmbeddedUnavailableReason reason, string? detail,
                         long bytes = 0, int limit = 0)
    {
        // A missing detail becomes an empty string. bytes and limit stay 0 unless the plan
        // supplied them.
        var notice = vm.HostTexts.Compose(reason, detail ?? "", bytes, limit);
        // The same notice is shown in the view, logged, and sent to the view model together with
        // the reason and the raw detail.
        HostNoticeText.Text = notice;
        HostNotice.IsVisible = true;
        AppLog.Instance.Warn("FloorplanEditor", "The editor page is not hosted: " + notice);
        vm.OnHostStatusChanged(
            new EmbeddedHostStatus(EmbeddedHostState.Unavailable, reason, notice, detail), null);
    }

    /// <summary>EmbeddedHostStart's decision for the editor page on this machine.</summary>
    internal static EmbeddedStartPlan DecideStart() => EmbeddedHostStart.Decide(
        OperatingSystem.IsBrowser(), OperatingSystem.IsAndroid(), OperatingSystem.IsLinux(),
        EmbeddedWebViewFactoryLocator.Instance is not null,
        WebViewRuntimeLocator.Instance, LoadPage, PageBudget.DefaultMaxBytes);

    private static string LoadPage()
    {
        // Reads the page from the application's Avalonia assets at PageUri.
        using var stream = AssetLoader.Open(new Uri(PageUri));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The platform's own web view when the app registered one, else Avalonia's NativeWebView,
    /// found by reflection, added to <paramref name="host"/>. A null script call means neither exists here.
    /// </summary>
    internal static (Func<string, Task<string?>>? Raw, string Backend) CreateWebView(Panel host, string html)
    {
        // A web view factory the app registered takes precedence over the reflection path. Its
        // view is added to the host, then loaded with the HTML.
        if (EmbeddedWebViewFactoryLocator.Instance is { } factory)
        {
            var web = factory.Create();
            host.Children.Add(web.View);
            web.NavigateToString(html);
            return (async script => await web.InvokeScriptAsync(script), "platform web view");
        }

        // The Avalonia web view type is looked up by assembly-qualified name. Type.GetType returns
        // null when that assembly cannot be loaded, and the caller treats that as no backend.
        var type = Type.GetType("Avalonia.Controls.NativeWebView, Avalonia.Controls.WebView");
        if (type is null) return (null, "");
        // Uses the first public NavigateToString whose first parameter is a string, whatever
        // parameters follow. A missing method throws, and StartHost reports that as a creation
        // failure.
        var navigate = type.GetMethods().FirstOrDefault(m => m.Name == "NavigateToString"
                           && m.GetParameters() is [{ ParameterType: var first }, ..] && first == typeof(string))
                       ?? throw new MissingMethodException(type.FullName, "NavigateToString");
        var invoke = type.GetMethod("InvokeScript", [typeof(string)])
                     ?? throw new MissingMethodException(type.FullName, "InvokeScript");

        var view = (Control)Activator.CreateInstance(type)!;
        host.Children.Add(view);
        // Every parameter after the HTML is passed as null.
        var args = new object?[navigate.GetParameters().Length];
        args[0] = html;
        navigate.Invoke(view, args);
        // Each script call invokes InvokeScript by reflection and casts its result to
        // Task<string?>.
        return (script => (Task<string?>)invoke.Invoke(view, [script])!, "NativeWebView");
    }

    private async Task<bool> SaveFileAsync(string name, byte[] bytes)
    {
        // Returns false when there is no storage provider that can save, or when the user cancels
        // the picker. Returns true only after all bytes are written.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanSave: true } storage) return false;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = name });
        if (file is null) return false;
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(bytes);
        return true;
    }
}
