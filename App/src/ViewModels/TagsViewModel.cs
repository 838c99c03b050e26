/*
 * Holds every tag from the API in Tags and the subset the page shows in FilteredTags. LoadAsync
 * replaces Tags through ReplaceTags, which re-runs the filter and re-raises the status counts.
 * Toggling any pill re-runs the filter as well. Generate and ExportCsv call the API and then
 * reload, so the list, counts and filter match server state afterwards. ExportCsv writes the
 * currently filtered rows to a file the user picks, then asks the server to mark exactly those
 * rows exported.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.DeviceServices;

namespace App.ViewModels;

/// <summary>
/// Console for NFC label tags — super-admins mint batches, filter by state, and export
/// the filtered tags as CSV.
/// </summary>
public partial class TagsViewModel : ObservableObject, IRoutable, IRefreshable
{
    public RouteInfo Route { get; } = new("tags", "productManager", PageType.SectionRoot, HeaderMode.InApp, "Tags");

    public ObservableCollection<TagItemViewModel> Tags { get; } = new();
    /// <summary>
    /// Holds the same instances as Tags, rebuilt only by ApplyFilter.
    /// </summary>
    public ObservableCollection<TagItemViewModel> FilteredTags { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>How many tags a single "Generate" press mints.</summary>
    [ObservableProperty] private int _generateCount = 10;

    // ── Filter — one mode pill (New only) ──────────────────────────────────────────
    [ObservableProperty] private bool _showNew;

    // ── Filter — status pills (toggle to scope the list) ───────────────────────────
    [ObservableProperty] private bool _showExported;
    [ObservableProperty] private bool _showWritten;
    [ObservableProperty] private bool _showPaired;
    [ObservableProperty] private bool _showBlocked;

    /// <summary>
    /// Counted over all of Tags, not the filtered list, on each read; these raise no notification
    /// themselves, so ReplaceTags raises them after every reload.
    /// </summary>
    public int NewCount => Tags.Count(t => t.Status == "New");
    public int ExportedCount => Tags.Count(t => t.Status == "Exported");
    public int WrittenCount => Tags.Count(t => t.Status == "Written");
    /// <summary>
    /// Uses IsPaired instead of a Status value.
    /// </summary>
    public int PairedCount => Tags.Count(t => t.IsPaired);
    public int BlockedCount => Tags.Count(t => t.Status == "Blocked");

    public bool IsNfcSupported => DeviceServiceLocator.Nfc.IsSupported;
    /// <summary>
    /// Tracks the filtered list; ApplyFilter raises it after each rebuild.
    /// </summary>
    public bool HasTags => FilteredTags.Count > 0;

    public Task RefreshAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        IsLoading = true;
        // Clears any earlier error; StatusMessage is left untouched.
        ErrorMessage = null;
        try
        {
            // If the request throws, ReplaceTags is never reached and Tags keeps its previous
            // contents.
            ReplaceTags(await ApiService.Instance.GetTagsAsync());
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Tags", "Failed to load tags", ex);
            ErrorMessage = "Couldn't load tags. Check your connection and that you have super.admin access.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenTag(TagItemViewModel? tag)
    {
        if (tag is null) return;
        // Passes the same item instance, so changes made on the detail page show on this list's
        // item; counts update only on the next reload.
        NavigationService.Instance.NavigateTo(new TagDetailViewModel(tag), tag.ShortId);
    }

    [RelayCommand]
    private async Task Generate()
    {
        // Zero or negative counts are rejected before any API call.
        if (GenerateCount < 1)
        {
            StatusMessage = "Enter how many tags to create.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await ApiService.Instance.MintTagsAsync(GenerateCount);
            // Set before the reload, which does not clear StatusMessage. LoadAsync catches its own
            // errors, so the catch below only sees mint failures.
            StatusMessage = $"Created {GenerateCount} tag(s).";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Tags", "Mint failed", ex);
            ErrorMessage = "Couldn't create tags.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportCsv()
    {
        // Checks the filtered list, so an export always follows the active pills.
        if (FilteredTags.Count == 0)
        {
            StatusMessage = "Nothing to export — adjust the filters or generate tags.";
            return;
        }

        // Null when there is no recognised app lifetime or window to host the picker.
        var provider = GetStorageProvider();
        if (provider is null)
        {
            ErrorMessage = "File save is not available on this platform.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export tags",
                SuggestedFileName = $"tags-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
                DefaultExtension = "csv",
                FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } }
            });
            // A null file means the picker was cancelled; nothing is written or marked, and
            // finally still clears IsBusy.
            if (file is not null)
            {
                // Snapshot the rows this export covers so only this exact batch is marked exported.
                var exported = FilteredTags.ToList();
                // Both writer and stream are disposed at the end of this block, so the file is
                // complete before the server is told the rows were exported.
                await using (var stream = await file.OpenWriteAsync())
                await using (var writer = new StreamWriter(stream))
                {
                    // The header order matches the field order of each row below.
                    await writer.WriteLineAsync("VirtualId,Status,ShortCode,ShortUrl,PassportUrl");
                    foreach (var t in exported)
                        await writer.WriteLineAsync($"{t.VirtualId},{t.Status},{t.ShortCode},{t.ShortUrl},{t.PassportUrl}");
                }

                // Advance the rows this download covered to "Exported" in one shot on the server.
                try
                {
                    // A failure here is only logged: the file already exists, so the success
                    // message still shows and the reload reveals the server's real statuses.
                    await ApiService.Instance.MarkTagsExportedAsync(exported.Select(t => t.VirtualId));
                }
                catch (Exception ex)
                {
                    AppLog.Instance.Error("Tags", "Mark-exported failed", ex);
                }

                // Counted from the snapshot, not from FilteredTags, which the reload below
                // rebuilds.
                StatusMessage = $"Exported {exported.Count} tag(s) to CSV.";
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Tags", "Export failed", ex);
            ErrorMessage = "Couldn't export tags.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Inclusive OR across the pills that are on (a tag shows if it matches ANY enabled filter).
    private bool AnyPill => ShowNew || ShowExported || ShowWritten || ShowPaired || ShowBlocked;

    /// <summary>
    /// With no pill on, every tag matches. With New and Blocked on, a "New" and a "Blocked" tag
    /// both show but an "Exported" one does not.
    /// </summary>
    private bool Matches(TagItemViewModel t) =>
        !AnyPill ||
        (ShowNew && t.Status == "New") ||
        (ShowExported && t.Status == "Exported") ||
        (ShowWritten && t.Status == "Written") ||
        (ShowPaired && t.IsPaired) ||
        (ShowBlocked && t.Status == "Blocked");

    /// <summary>
    /// Rebuilt from scratch on each call rather than diffed against the current contents.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredTags.Clear();
        foreach (var t in Tags.Where(Matches))
            FilteredTags.Add(t);
        OnPropertyChanged(nameof(HasTags));
    }

    /// <summary>
    /// Each pill's generated change hook re-runs the filter, so toggles take effect immediately.
    /// </summary>
    partial void OnShowNewChanged(bool value) => ApplyFilter();
    partial void OnShowExportedChanged(bool value) => ApplyFilter();
    partial void OnShowWrittenChanged(bool value) => ApplyFilter();
    partial void OnShowPairedChanged(bool value) => ApplyFilter();
    partial void OnShowBlockedChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Wraps every model in a new TagItemViewModel, so items created by an earlier load are no
    /// longer in the list.
    /// </summary>
    private void ReplaceTags(System.Collections.Generic.IEnumerable<Tag> tags)
    {
        Tags.Clear();
        foreach (var tag in tags)
            Tags.Add(new TagItemViewModel(tag));
        // The filter runs first so FilteredTags and HasTags reflect the new data before the counts
        // are raised.
        ApplyFilter();
        OnPropertyChanged(nameof(NewCount));
        OnPropertyChanged(nameof(ExportedCount));
        OnPropertyChanged(nameof(WrittenCount));
        OnPropertyChanged(nameof(PairedCount));
        OnPropertyChanged(nameof(BlockedCount));
    }

    /// <summary>
    /// Desktop uses the main window's storage provider, and single-view resolves the top level from
    /// MainView. Either yields null when its window or view is missing, and any other lifetime
    /// yields null.
    /// </summary>
    private static IStorageProvider? GetStorageProvider() =>
        Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow?.StorageProvider,
            ISingleViewApplicationLifetime single when single.MainView is not null
                => Avalonia.Controls.TopLevel.GetTopLevel(single.MainView)?.StorageProvider,
            _ => null
        };
}
