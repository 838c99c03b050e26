using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

// Edits one catalog entry's relationships on its own page.
//
// The entry's major category sets the kind of relationship. The page relabels itself in place when the
// category changes. A product links the locks and accessories that fit it (AccessoryCodes). An accessory
// or lock links the products it fits (FitsProductCodes). A service links nothing.
//
// Every edit autosaves through ApiService.UpdateCatalogProductAsync. Saves are debounced, tracked through
// AutoSave.Track and validated, because the entry must have a code to save against. Snapshot() covers the
// selection state and the category.
public partial class ProductLinkEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    private readonly CatalogProduct _product;
    private readonly List<CatalogProduct> _allProducts;

    private List<SelectableProduct> _candidates = new();
    private string _candidateCategory = "Product";
    private string _committed = "";

    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }

    public string Code { get; }
    public string DisplayTitle { get; }

    public ObservableCollection<string> MajorCategories { get; } = new() { "Product", "Accessory", "Lock", "Service" };
    public ObservableCollection<SelectableProduct> LinkTargets { get; } = new();

    [ObservableProperty] private string _selectedMajorCategory = "Product";
    [ObservableProperty] private string _linkFilterText = "";

    public ProductLinkEditorViewModel(ProductManagerViewModel manager, CatalogProduct product, IEnumerable<CatalogProduct> allProducts)
    {
        AutoSave = new AutoSaveCoordinator(this, "ProductManager");
        _product = product;
        // Leaves out entries with a blank code and the entry itself, compared case-insensitively,
        // so an entry can never be offered as a link to itself.
        _allProducts = allProducts.Where(p => !string.IsNullOrWhiteSpace(p.Code)
            && !string.Equals(p.Code, product.Code, StringComparison.OrdinalIgnoreCase)).ToList();
        Code = product.Code ?? "";
        DisplayTitle = string.IsNullOrWhiteSpace(product.Title) ? Code : product.Title;
        // Setting the category here runs OnSelectedMajorCategoryChanged, so this setup must not
        // count as an edit. BuildCandidates is also called directly because the setter does
        // nothing when the category is already "Product".
        using (AutoSave.Suspend())
        {
            SelectedMajorCategory = NormalizeMajor(product.MajorCategory);
            BuildCandidates();
        }

        Route = new RouteInfo(
            $"productLinkEdit:{Code}",
            "productManager",
            PageType.EntityDetail,
            HeaderMode.InApp,
            DisplayTitle);

        // The baseline is taken only after the candidates are built, so a freshly opened page is
        // not dirty.
        _committed = Snapshot();
        // Checkbox toggles reach the autosave through LinkedLabel, which is raised on every
        // IsSelected change. LinkFilterText is not watched.
        AutoSave.Track(
            "the product links",
            AutoSaveTrigger.Debounced,
            new[] { nameof(SelectedMajorCategory), nameof(LinkedLabel) },
            () => IsDirty,
            CommitAsync,
            Validate);
        AutoSave.Start();
    }

    public bool IsProduct => string.Equals(SelectedMajorCategory, "Product", StringComparison.OrdinalIgnoreCase);
    public bool IsAccessoryLike => string.Equals(SelectedMajorCategory, "Accessory", StringComparison.OrdinalIgnoreCase)
        || string.Equals(SelectedMajorCategory, "Lock", StringComparison.OrdinalIgnoreCase);
    public bool ShowPicker => IsProduct || IsAccessoryLike;
    public string PickerHeading => IsProduct ? "Accessories & locks that fit this product"
        : IsAccessoryLike ? "Products this accessory / lock fits" : "Services are not linked to other catalog entries.";
    public string LinkedLabel
    {
        get
        {
            // Counts all candidates, not only the filtered LinkTargets, so hidden picks still
            // count.
            var n = _candidates.Count(c => c.IsSelected);
            return n == 0 ? "Nothing linked yet." : n == 1 ? "1 linked." : $"{n} linked.";
        }
    }

    private void BuildCandidates()
    {
        // When the category has changed, store the links picked under the previous category in the model
        // before the candidate set is rebuilt. Otherwise those picks would be lost.
        if (!string.Equals(_candidateCategory, SelectedMajorCategory, StringComparison.OrdinalIgnoreCase))
        {
            CaptureLinks(_candidateCategory);
            _candidateCategory = SelectedMajorCategory;
        }

        Func<CatalogProduct, bool> eligible;
        if (IsProduct)
            eligible = p =>
            {
                var m = NormalizeMajor(p.MajorCategory);
                return m == "Accessory" || m == "Lock";
            };
        else if (IsAccessoryLike)
            eligible = p => NormalizeMajor(p.MajorCategory) == "Product";
        else
            eligible = _ => false;

        // Reads the model list for the current category. Because CaptureLinks stored the earlier
        // picks, switching back restores them.
        var linked = new HashSet<string>((IsProduct ? _product.AccessoryCodes : _product.FitsProductCodes)
            ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _candidates = _allProducts.Where(eligible).Select(p =>
        {
            var item = new SelectableProduct
            {
                Key = p.Code,
                Display = string.IsNullOrWhiteSpace(p.Title) ? p.Code : p.Title,
                IsSelected = linked.Contains(p.Code)
            };
            item.PropertyChanged += OnCandidatePropertyChanged;
            return item;
        }).OrderBy(o => o.Display, StringComparer.OrdinalIgnoreCase).ToList();
        RebuildVisible();
        OnPropertyChanged(nameof(LinkedLabel));
    }

    private void OnCandidatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableProduct.IsSelected))
            OnPropertyChanged(nameof(LinkedLabel));
    }

    private void RebuildVisible()
    {
        var q = LinkFilterText?.Trim();
        IEnumerable<SelectableProduct> visible = _candidates;
        if (!string.IsNullOrEmpty(q))
            visible = _candidates.Where(c => c.Display.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                c.Key.Contains(q, StringComparison.OrdinalIgnoreCase));
        // The same item instances are re-added, so filtering never changes IsSelected.
        LinkTargets.Clear();
        foreach (var c in visible)
            LinkTargets.Add(c);
    }

    private List<string> SelectedCodes => _candidates.Where(c => c.IsSelected).Select(c => c.Key).ToList();

    // The snapshot holds the major category and the keys of the linked entries. The category is included
    // so that a category switch also counts as a change. LinkFilterText is left out on purpose. It is a
    // view-only filter, so it must never mark the entry dirty.
    private string Snapshot() => JsonSerializer.Serialize(new[] { SelectedMajorCategory, string.Join(",", SelectedCodes.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)) });

    private bool IsDirty => !string.Equals(Snapshot(), _committed, StringComparison.Ordinal);

    private string? Validate()
    {
        if (!string.IsNullOrWhiteSpace(Code)) return null;
        return "This catalog entry has no code";
    }

    // The checkboxes change each candidate's IsSelected in place. CatalogProduct.AccessoryCodes and
    // FitsProductCodes are only updated on a category switch or on commit. Before either of these, the
    // checked set is copied into the matching model property.
    private void CaptureLinks(string category)
    {
        // Nothing is written while no candidates exist. During construction, a switch away from
        // the initial "Product" would otherwise replace AccessoryCodes with an empty list before
        // it was ever shown.
        if (_candidates.Count == 0) return;
        var links = new ObservableCollection<string>(SelectedCodes);
        if (string.Equals(category, "Product", StringComparison.OrdinalIgnoreCase))
            _product.AccessoryCodes = links;
        else if (string.Equals(category, "Accessory", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "Lock", StringComparison.OrdinalIgnoreCase))
            _product.FitsProductCodes = links;
    }

    private async Task CommitAsync()
    {
        // The category and links go into the model before the snapshot is taken and the entry is
        // sent. The snapshot comes before the await, so edits made while the save runs stay dirty.
        _product.MajorCategory = SelectedMajorCategory;
        CaptureLinks(SelectedMajorCategory);
        var sent = Snapshot();
        await ApiService.Instance.UpdateCatalogProductAsync(Code, _product);
        // Runs only if the update returned without throwing. A failed save leaves the entry dirty.
        _committed = sent;
    }

    /// <summary>
    /// Null, blank or unknown values fall back to "Product". For example, " LOCK " becomes "Lock".
    /// </summary>
    private static string NormalizeMajor(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "accessory" => "Accessory",
        "lock" => "Lock",
        "service" => "Service",
        _ => "Product"
    };

    partial void OnSelectedMajorCategoryChanged(string value)
    {
        BuildCandidates();
        OnPropertyChanged(nameof(IsProduct));
        OnPropertyChanged(nameof(IsAccessoryLike));
        OnPropertyChanged(nameof(ShowPicker));
        OnPropertyChanged(nameof(PickerHeading));
    }

    partial void OnLinkFilterTextChanged(string value) => RebuildVisible();
}
