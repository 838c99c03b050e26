/*
 * Edits the device's single Markdown visitor policy. A new policy is saved once through
 * CreateAsync. After that, the AutoSaveCoordinator commits debounced edits whenever the text
 * differs from the last committed text, and reports blank text as a validation message. Each
 * commit saves through ApiService and then asks the host device view to reload its policy.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Navigation;
using App.Services;
using App.Models;

namespace App.ViewModels;

/// <summary>
/// Composes the device's visitor policy. The policy is edited in place and
/// auto-saved once it exists; this editor has no delete.
/// </summary>
public partial class PolicyEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    private readonly DeviceDetailViewModel? _host;

    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }

    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isNew;

    [ObservableProperty]
    private string _policyMarkdown = "";

    public string UpdatedAtText { get; }
    public bool HasUpdatedAtText => UpdatedAtText.Length > 0;

    /// <summary>
    /// This holds the text as last saved or loaded. It is compared ordinally with PolicyMarkdown to
    /// decide whether auto-save has anything to commit.
    /// </summary>
    private string _committedMarkdown = "";

    public PolicyEditorViewModel(DeviceDetailViewModel host, VisitationPolicy? existing)
    {
        _host = host;
        AutoSave = new AutoSaveCoordinator(this, "Visitation");

        // The initial values are set while auto-save is suspended, so loading existing text does
        // not count as an edit.
        using (AutoSave.Suspend())
        {
            IsNew = existing == null;
            PolicyMarkdown = existing?.PolicyMarkdown ?? "";
        }

        _committedMarkdown = PolicyMarkdown;
        // The !IsNew check keeps auto-save from committing before CreateAsync has created the
        // record.
        AutoSave.Track("the visitor policy", AutoSaveTrigger.Debounced,
            new ObservedProperty<string>(nameof(PolicyMarkdown)),
            () => !IsNew && !string.Equals(PolicyMarkdown, _committedMarkdown, StringComparison.Ordinal),
            CommitPolicyAsync,
            () => string.IsNullOrWhiteSpace(PolicyMarkdown)
                ? "The policy text is required — enter the Markdown visitors must accept."
                : null);

        // For a new policy, auto-save starts only after CreateAsync succeeds.
        if (!IsNew)
            AutoSave.Start();

        var timestamp = existing?.UpdatedAt ?? existing?.CreatedAt;
        // UpdatedAt is preferred over CreatedAt. Parsable text is shown in local time, unparsable
        // text is shown as it is, and a missing value leaves the text empty so HasUpdatedAtText is
        // false.
        UpdatedAtText = timestamp is { Length: > 0 }
            ? (DateTimeOffset.TryParse(timestamp, out var parsed)
                ? $"Last updated {parsed.ToLocalTime():yyyy-MM-dd HH:mm}"
                : $"Last updated {timestamp}")
            : "";

        // The route id includes the record id when there is one; otherwise it names the create
        // page.
        Route = new RouteInfo(
            existing?.Id is { Length: > 0 } id ? $"visitationPolicyEdit:{id}" : "visitationPolicyCreate",
            "deviceManager",
            PageType.EntityDetail,
            HeaderMode.InApp,
            "Visitor Policy");
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(PolicyMarkdown))
        {
            ErrorMessage = "The policy text is required — enter the Markdown visitors must accept.";
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // If this throws, IsNew stays true and auto-save stays stopped, so the user can press
            // create again.
            await CommitPolicyAsync();
            IsNew = false;
            AutoSave.Start();
            // The text was edited while the record was being created: save it right away.
            if (!string.Equals(PolicyMarkdown, _committedMarkdown, StringComparison.Ordinal))
                await AutoSave.FlushAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "save the policy");
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task CommitPolicyAsync()
    {
        // The text is captured before the await. Edits typed during the save then still differ
        // from _committedMarkdown and trigger the next save.
        var markdown = PolicyMarkdown;
        await ApiService.Instance.SaveVisitationPolicyAsync(markdown);
        _committedMarkdown = markdown;
        if (_host != null)
        {
            // Reload failures are swallowed, so a failed host refresh cannot turn a completed save
            // into an error.
            try { await _host.ReloadVisitationPolicyAsync(); }
            catch { /* the save already succeeded; a failed reload is not an error here */ }
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        NavigationService.Instance.GoBack();
    }
}
