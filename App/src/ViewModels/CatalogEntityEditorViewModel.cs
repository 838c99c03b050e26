/*
 * Edits one catalog vendor or category in a single form, and which constructor runs decides the
 * kind. Each constructor loads the fields with autosave suspended, builds the route, then takes a
 * baseline snapshot and registers the fields with the autosave coordinator. For an existing
 * entity, autosave compares a JSON snapshot of the fields against the last committed one and, when
 * they differ, sends an update keyed by the loaded code. A new entity's coordinator is not
 * started; the Create command posts it once, refreshes the manager and navigates back.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;
using PageType = App.Navigation.PageType;

namespace App.ViewModels;

public partial class CatalogEntityEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    private readonly ProductManagerViewModel _manager;
    private readonly CatalogEntityKind _kind;
    /// <summary>
    /// Code the entity was loaded with; null or blank for a new one. It is used as the update key,
    /// so retyping Code on an existing entity does not change which record is updated.
    /// </summary>
    private readonly string? _originalCode;
    // Vendors carry a logo a plain edit must round-trip — the command has no
    // UI for it but sends an explicit null when omitted.
    private readonly string? _vendorLogo;

    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _published;
    [ObservableProperty] private bool _active; // categories only

    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }

    public bool IsVendor => _kind == CatalogEntityKind.Vendor;
    public bool IsCategory => _kind == CatalogEntityKind.Category;
    public string KindLabel => IsVendor ? "Vendor" : "Category";

    /// <summary>
    /// JSON snapshot of the field values last sent successfully; IsDirty compares the current
    /// snapshot against it.
    /// </summary>
    private string _committed = "";

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _image = "";

    public CatalogEntityEditorViewModel(ProductManagerViewModel manager, CatalogVendor? vendor)
    {
        AutoSave = new AutoSaveCoordinator(this, "ProductManager");
        _manager = manager;
        _kind = CatalogEntityKind.Vendor;
        // A vendor whose code is blank counts as new, the same as no vendor at all.
        IsNew = vendor is null || string.IsNullOrWhiteSpace(vendor.Code);
        _originalCode = vendor?.Code;
        _vendorLogo = vendor?.Logo;
        // Suspending keeps the property changes made by the initial load from being seen as user
        // edits.
        using (AutoSave.Suspend())
        {
            if (vendor is not null)
            {
                Code = vendor.Code ?? "";
                Title = vendor.Title ?? "";
                Description = vendor.Description ?? "";
                Website = vendor.Website ?? "";
                Published = vendor.Published;
            }
        }
        // Built after the fields are loaded because the edit header falls back through Title.
        Route = BuildRoute();
        StartAutoSave();
    }

    public CatalogEntityEditorViewModel(ProductManagerViewModel manager, CatalogCategory? category)
    {
        AutoSave = new AutoSaveCoordinator(this, "ProductManager");
        _manager = manager;
        _kind = CatalogEntityKind.Category;
        IsNew = category is null || string.IsNullOrWhiteSpace(category.Code);
        _originalCode = category?.Code;
        using (AutoSave.Suspend())
        {
            if (category is not null)
            {
                Code = category.Code ?? "";
                Title = category.Title ?? "";
                Description = category.Description ?? "";
                Image = category.Image ?? "";
                Active = category.Active;
                Published = category.Published;
            }
        }
        Route = BuildRoute();
        StartAutoSave();
    }

    /// <summary>
    /// Example: editing category "snacks" with an empty Title gives id "CategoryEdit:snacks" and
    /// header "snacks", while a new vendor gives "VendorCreate" and "New Vendor".
    /// </summary>
    private RouteInfo BuildRoute() => new(
        IsNew ? $"{_kind}Create" : $"{_kind}Edit:{_originalCode}",
        "productManager",
        PageType.EntityDetail,
        HeaderMode.InApp,
        IsNew ? $"New {KindLabel}" : (string.IsNullOrEmpty(Title) ? _originalCode ?? KindLabel : Title));

    private void StartAutoSave()
    {
        // The baseline is taken after loading, so the loaded values do not count as dirty.
        _committed = Snapshot();
        AutoSave.Track(
            $"the {KindLabel.ToLowerInvariant()}",
            AutoSaveTrigger.Debounced,
            [nameof(Code), nameof(Title), nameof(Description),
             nameof(Published), nameof(Website), nameof(Image), nameof(Active)],
            () => IsDirty,
            CommitAsync,
            Validate);
        // A fresh entity saves when the user decides on an identifier (New).
        if (!IsNew)
            AutoSave.Start();
    }

    /// <summary>
    /// Booleans are encoded as "1"/"0", and all seven fields go into one array. An ordinal string
    /// compare of the result therefore catches a change in any tracked field, including Website on
    /// a category or Image on a vendor, which are never sent.
    /// </summary>
    private string Snapshot() => JsonSerializer.Serialize(new[]
    {
        Code, Title, Description, Published ? "1" : "0", Website, Image, Active ? "1" : "0"
    });

    /// <summary>
    /// A new entity always reports clean, so the debounced save never fires for it.
    /// </summary>
    private bool IsDirty => !IsNew && !string.Equals(Snapshot(), _committed, StringComparison.Ordinal);

    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Title)) return "Title is required";
        // No code yet means a pending New decision; autosave waits for it.
        if (string.IsNullOrWhiteSpace(_originalCode) && string.IsNullOrWhiteSpace(Code))
            return "A code is required";
        return null;
    }

    private async Task CommitAsync()
    {
        // For an existing entity the loaded code is used for the key and for the body's Id and
        // Code, so edits to the Code field are not sent.
        var code = string.IsNullOrWhiteSpace(_originalCode) ? Code.Trim() : _originalCode;
        // Snapshot is taken before the request, so edits typed while it runs stay dirty once
        // _committed is set. If the call throws, _committed is left unchanged and the change
        // remains pending.
        var sent = Snapshot();
        if (IsVendor)
            await ApiService.Instance.UpdateCatalogVendorAsync(code, BuildVendor(code));
        else
            await ApiService.Instance.UpdateCatalogCategoryAsync(code, BuildCategory(code));
        _committed = sent;
    }

    private CatalogVendor BuildVendor(string code) => new()
    {
        Id = code, Code = code,
        Title = Title.Trim(), Description = Description?.Trim() ?? "",
        Website = Website?.Trim() ?? "",
        Logo = _vendorLogo,
        Published = Published
    };

    private CatalogCategory BuildCategory(string code) => new()
    {
        Id = code, Code = code,
        Title = Title.Trim(), Description = Description?.Trim() ?? "",
        Image = Image?.Trim() ?? "",
        Active = Active, Published = Published
    };

    // ── New (identifier) / Cancel ──────────────────────────────────────────────

    [RelayCommand]
    private async Task CreateAsync()
    {
        // Example: a blank Code with Title "Toilet paper" derives the code "toilet-paper".
        var code = Code?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code)) code = Slugify(Title);
        if (string.IsNullOrWhiteSpace(code))
        {
            ErrorMessage = "A code (or a title to derive it from) is required.";
            return;
        }
        // Title is checked after the code is derived, so a blank Title with a blank Code reports
        // the code message first.
        if (string.IsNullOrWhiteSpace(Title))
        {
            ErrorMessage = "Title is required.";
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            if (IsVendor) await ApiService.Instance.CreateCatalogVendorAsync(BuildVendor(code));
            else await ApiService.Instance.CreateCatalogCategoryAsync(BuildCategory(code));
            if (_manager is not null) await _manager.RefreshAsync();
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Create failed: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();

    // Derive a hyphenated code ("Toilet paper" → "toilet-paper"), Unicode-safe.
    private static string Slugify(string value)
    {
        // Every non-letter, non-digit becomes '-', runs of dashes collapse, and the ends are
        // trimmed. Example: " Fish & Chips!" gives "fish---chips-", then "fish-chips-", and
        // finally "fish-chips".
        var raw = new string((value ?? "").Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (raw.Contains("--")) raw = raw.Replace("--", "-");
        return raw.Trim('-');
    }
}
