/*
 * Loads the product-type catalog, the assets catalog and the vendor, category and product taxonomy
 * tables from ApiService into private snapshot lists. It then derives the bound collections from
 * them: a category, vendor, product line and product tree, vendor and category rows with product
 * counts, product rows filtered by major category, and a flat list of pictures and documents.
 * LoadAsync fills the snapshots first and then rebuilds every derived view from them. The change
 * hooks for each search box or filter rerun only the matching filter. Commands either open editor
 * view models, passing this instance, or call a delete endpoint and then rebuild the views or
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class ProductManagerViewModel : ObservableObject, IRoutable, IRefreshable
{
    public RouteInfo Route { get; } = new RouteInfo("productManager", "dashboard", PageType.SectionRoot, HeaderMode.InApp, "Product Manager");

    /// <summary>
    /// Only the tree is filtered by this text, through OnSearchTextChanged and ApplyFilter.
    /// Vendors, categories, products and documents ignore it.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Holds only product types with a non-blank DeviceType. It feeds the tree, TotalCount, the
    /// taxonomy product counts and FloorplanGroupsInUse.
    /// </summary>
    private List<ProductType> _all = new();
    /// <summary>
    /// These three raw taxonomy snapshots become empty lists when their own fetch fails, so the
    /// rest of the load still completes.
    /// </summary>
    private List<CatalogVendor> _vendorRecords = new();
    private List<CatalogCategory> _categoryRecords = new();
    private List<CatalogProduct> _productRecords = new();
    public ObservableCollection<ProductTreeNode> Tree { get; } = new();
    public ObservableCollection<CatalogVendorRow> Vendors { get; } = new();
    public ObservableCollection<CatalogCategoryRow> Categories { get; } = new();
    public ObservableCollection<CatalogProductRow> Products { get; } = new();
    /// <summary>
    /// ApplyProductFilter compares these labels, ignoring case, with the output of NormalizeMajor.
    /// "All" turns the filter off.
    /// </summary>
    public ObservableCollection<string> MajorCategoryFilters { get; } = new() { "All", "Product", "Accessory", "Lock", "Service" };
    [ObservableProperty] private string _selectedMajorCategoryFilter = "All";
    [ObservableProperty] private string _documentSearchText = "";
    /// <summary>
    /// Holds a plural label from DocumentKinds. ApplyDocumentFilter maps it to the singular Kind
    /// value stored on each document.
    /// </summary>
    [ObservableProperty] private string _selectedDocumentKind = "All";

    /// <summary>Case-insensitive ordinal compare shared by every list sort below.</summary>
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    /// <summary>Case-insensitive string search shared by every filter below.</summary>
    private static readonly StringComparison CiCmp = StringComparison.OrdinalIgnoreCase;

    private List<CatalogDocument> _allDocuments = new(); // unfiltered image + documentation assets
    private List<ProductType> _assetsAll = new();        // all assets independent of the text search box
    public ObservableCollection<CatalogDocument> Documents { get; } = new();
    public ObservableCollection<string> DocumentKinds { get; } = new() { "All", "Pictures", "Brochures", "Manuals", "Documents" };
    public int TotalCount => _all.Count;
    public int VendorCount => Vendors.Count;
    public int CategoryCount => Categories.Count;
    /// <summary>
    /// These counts read the unfiltered document list, so they do not change with the kind or
    /// search filters. Because they are computed properties, RaiseDocumentCounts has to run
    /// whenever _allDocuments is replaced.
    /// </summary>
    public int PictureCount => _allDocuments.Count(d => d.Kind == "Picture");
    public int BrochureCount => _allDocuments.Count(d => d.Kind == "Brochure");
    public int ManualCount => _allDocuments.Count(d => d.Kind == "Manual");
    public int OtherDocumentCount => _allDocuments.Count(d => d.Kind == "Document");

    /// <summary>Sub-tab backing store — the Tags view-model is populated once,
    /// lazily, the first time the Tags tab is shown (OnSelectedTabChanged).</summary>
    public TagsViewModel Tags { get; } = new();
    /// <summary>
    /// Set only at the end of a load that reached the rebuild steps, and never reset afterwards.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Guards the one-time load of the Tags sub-view. Refreshing this page does not clear it.
    /// </summary>
    private bool _tagsLoaded;

    public bool DocumentsLoaded => _loaded;
    /// <summary>
    /// Stays false until the first load finishes, so an empty-state message cannot appear before
    /// any documents have been fetched.
    /// </summary>
    public bool HasNoDocuments => _loaded && Documents.Count == 0;

    /// <summary>
    /// Fetches all snapshots and then rebuilds every derived view in one pass, setting IsLoading
    /// for the duration. ErrorMessage is cleared at the start, so a stale error disappears on a
    /// successful reload.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Unlike the fetches below, a failure here reaches the outer catch. That skips every
            // rebuild and leaves the previous collections in place.
            var list = await ApiService.Instance.GetProductTypeConfigurationsAsync();
            _all = list.Where(t => t != null && !string.IsNullOrWhiteSpace(t.DeviceType)).ToList();

            // Assets catalog — the master list of every device type carrying its own
            // image/documentation. Falls back to the same product-line catalog when the
            // assets transfer is unavailable.
            try
            {
                // Reuses the list variable. If this fetch throws, _assetsAll falls back to the
                // product-line list.
                list = await ApiService.Instance.GetAssetsProductTypesAsync();
                _assetsAll = list;
            }
            catch
            {
                _assetsAll = _all;
            }
            // An empty assets result also falls back to _all, so the documents tab never goes
            // empty just because the assets catalog is empty.
            if (_assetsAll.Count == 0) _assetsAll = _all;

            // Taxonomy tables (catalogProducts / catalogVendors / catalogCategories).
            try { _vendorRecords = await ApiService.Instance.GetCatalogVendorsAsync(); }
            catch { _vendorRecords = new List<CatalogVendor>(); }
            // Each taxonomy table is fetched in its own try, so one failing table does not empty
            // the other two.
            try { _categoryRecords = await ApiService.Instance.GetCatalogCategoriesAsync(); }
            catch { _categoryRecords = new List<CatalogCategory>(); }
            try { _productRecords = await ApiService.Instance.GetCatalogProductsAsync(); }
            catch { _productRecords = new List<CatalogProduct>(); }

            // BuildTaxonomy must run after _all is set because its counts read _all.
            // BuildDocuments reads _assetsAll, which is already settled at this point.
            BuildTaxonomy();
            ApplyFilter();
            ApplyProductFilter();
            BuildDocuments();
            _loaded = true;

            // An empty catalog is reported as an error, but the derived collections have still
            // been rebuilt, now empty.
            if (_all.Count == 0)
                ErrorMessage = "No products loaded from the catalog. Check your sign-in / permissions (deviceType-management.read) and connection, then Refresh.";

            // TotalCount and DocumentsLoaded are computed properties, so they need explicit
            // notification.
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(DocumentsLoaded));
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load device types: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The catalog cache refresh is requested before LoadAsync runs, so the reload starts only
    /// after that call returns.
    /// </summary>
    public Task RefreshAsync()
    {
        ApiService.Instance.RefreshProductCatalogCache();
        return LoadAsync();
    }

    private void BuildDocuments()
    {
        // Flattens every asset product into its documents. For example, a product with an ImageUrl
        // and two manual links yields three entries.
        _allDocuments = _assetsAll.SelectMany(ExtractDocuments).ToList();
        ApplyDocumentFilter();
        RaiseDocumentCounts();
    }

    private void RaiseDocumentCounts()
    {
        OnPropertyChanged(nameof(PictureCount)); OnPropertyChanged(nameof(BrochureCount));
        OnPropertyChanged(nameof(ManualCount)); OnPropertyChanged(nameof(OtherDocumentCount));
    }

    private void ApplyDocumentFilter()
    {
        IEnumerable<CatalogDocument> items = _allDocuments;

        // Any label outside the four plurals, such as "All", maps to null, which applies no kind
        // filter.
        string? kind = SelectedDocumentKind switch
        {
            "Pictures" => "Picture",
            "Brochures" => "Brochure",
            "Manuals" => "Manual",
            "Documents" => "Document",
            _ => null
        };
        if (kind is not null) items = items.Where(d => d.Kind == kind);

        // The text is trimmed first, so a search box holding only spaces does not filter anything.
        var q = DocumentSearchText?.Trim();
        if (!string.IsNullOrEmpty(q))
            items = items.Where(d => DocMatches(d, q));

        Documents.Clear();
        // Sorts by kind, then product, then title, all ignoring case, so each kind forms a
        // contiguous block.
        foreach (var d in items.OrderBy(d => d.Kind, Ci).ThenBy(d => d.ProductName, Ci)
                              .ThenBy(d => d.Title, Ci))
            Documents.Add(d);

        // HasNoDocuments is computed from Documents.Count, so it must be raised after the list has
        // been refilled.
        OnPropertyChanged(nameof(HasNoDocuments));
    }

    /// <summary>
    /// A document matches when any of six fields contains the query, ignoring case. Null fields
    /// never match.
    /// </summary>
    private static bool DocMatches(CatalogDocument d, string q) =>
        (d.Title?.Contains(q, CiCmp) ?? false)
        || (d.ProductName?.Contains(q, CiCmp) ?? false)
        || (d.DeviceTypeKey?.Contains(q, CiCmp) ?? false)
        || (d.Category?.Contains(q, CiCmp) ?? false)
        || (d.Vendor?.Contains(q, CiCmp) ?? false)
        || (d.Kind?.Contains(q, CiCmp) ?? false);

    /// <summary>
    /// Copies the owning product's identity onto each document. Filtering, the product column and
    /// DeleteDocumentAsync can then work without looking the product up again.
    /// </summary>
    internal static CatalogDocument CreateDocument(ProductType p, string kind, string title, string? url, string? language, string source) =>
        new()
        {
            Kind = kind, Title = title, Url = url, Language = language, Source = source,
            ProductName = ProductDisplayName(p), DeviceTypeKey = p.DeviceType, Category = p.Category, Vendor = p.Vendor
        };

    /// <summary>
    /// A lazy iterator that yields the product image first, then the passport documentation
    /// entries, then the manual links.
    /// </summary>
    private static IEnumerable<CatalogDocument> ExtractDocuments(ProductType p)
    {
        if (!string.IsNullOrWhiteSpace(p.ImageUrl))
            yield return CreateDocument(p, "Picture", "Product image", p.ImageUrl, null, "Image");

        foreach (var d in p.ProductPassport?.ProductDocumentation ?? Enumerable.Empty<DppDocument>())
        {
            // An entry is skipped only when both its URL and its title are blank. A titled entry
            // with no URL is still listed, but OpenDocumentAsync ignores it.
            if (string.IsNullOrWhiteSpace(d.Url) && string.IsNullOrWhiteSpace(d.Title)) continue;
            // The title falls back from Title to Type to "Document". The kind comes from
            // ClassifyKind, so a Type of "User Guide" becomes Manual.
            yield return CreateDocument(p, ClassifyKind(d.Type, d.Url), FirstNonEmpty(d.Title, d.Type) ?? "Document", d.Url, d.Language, "Documentation");
        }

        foreach (var m in p.Manuals ?? Enumerable.Empty<ManualLink>())
        {
            if (string.IsNullOrWhiteSpace(m.Url) && string.IsNullOrWhiteSpace(m.Title)) continue;
            // Passing "Manual" as the type makes ClassifyKind return Manual whatever the URL is.
            // The "Manual" fallback also guarantees a non-null title, which justifies the `!`.
            yield return CreateDocument(p, ClassifyKind("Manual", m.Url), FirstNonEmpty(m.Title, "Manual")!, m.Url, null, "Manual");
        }
    }

    /// <summary>
    /// For example, Name "Door Sensor" and Model "DS-2" give "Door Sensor (DS-2)". A blank Name
    /// falls back to DeviceType and then to "(unnamed)".
    /// </summary>
    private static string ProductDisplayName(ProductType p)
    {
        var name = FirstNonEmpty(p.Name, p.DeviceType) ?? "(unnamed)";
        return string.IsNullOrWhiteSpace(p.Model) ? name : $"{name} ({p.Model})";
    }

    /// <summary>
    /// Keywords are checked in order, so a type of "brochure and manual" becomes Brochure. The URL
    /// extension is consulted only when no keyword matched: type "spec" with ".../a.JPG" gives
    /// Picture, while ".../a.pdf" gives Document.
    /// </summary>
    private static string ClassifyKind(string? type, string? url)
    {
        var t = (type ?? "").ToLowerInvariant();
        if (t.Contains("brochure")) return "Brochure";
        if (t.Contains("manual") || t.Contains("guide") || t.Contains("instruction")) return "Manual";
        if (t.Contains("image") || t.Contains("picture") || t.Contains("photo") || IsImageUrl(url)) return "Picture";
        return "Document";
    }

    /// <summary>
    /// Compares only the end of the whole lowercased string, so a URL ending in a query, such as
    /// "x.png?v=1", is not counted as an image.
    /// </summary>
    private static bool IsImageUrl(string? url)
    {
        var u = (url ?? "").ToLowerInvariant();
        return u.EndsWith(".png") || u.EndsWith(".jpg") || u.EndsWith(".jpeg") || u.EndsWith(".webp") || u.EndsWith(".svg") || u.EndsWith(".gif");
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private static string Norm(string? s, string fallback) =>
        string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();

    /// <summary>
    /// Expands every node while a search is active, so matching products show without manual
    /// expanding.
    /// </summary>
    private void ApplyFilter()
    {
        var q = SearchText?.Trim() ?? "";
        // With no query, _all itself is passed without copying, which is safe because BuildTree
        // only reads it.
        var items = string.IsNullOrEmpty(q) ? _all : _all.Where(t => Matches(t, q)).ToList();
        BuildTree(items, expand: !string.IsNullOrEmpty(q));
    }

    private static bool Matches(ProductType t, string q) =>
        (t.DeviceType?.Contains(q, CiCmp) ?? false)
        || (t.Name?.Contains(q, CiCmp) ?? false)
        || (t.Vendor?.Contains(q, CiCmp) ?? false)
        || (t.Category?.Contains(q, CiCmp) ?? false)
        || (t.ProductLine?.Contains(q, CiCmp) ?? false)
        || (t.Model?.Contains(q, CiCmp) ?? false);

    /// <summary>
    /// Groups by category, then vendor, then product line, and sorts each level ignoring case.
    /// ProductCount at each level is the number of products beneath that node. For example, three
    /// sensors from one vendor across two lines give a vendor count of 3.
    /// </summary>
    private void BuildTree(List<ProductType> items, bool expand)
    {
        Tree.Clear();
        // Norm trims each key and puts blank ones under the placeholder labels. GroupBy itself
        // compares case-sensitively, so "sensors" and "Sensors" form two separate but adjacent
        // groups.
        foreach (var catGrp in items.GroupBy(t => Norm(t.Category, NoCategory)).OrderBy(g => g.Key, Ci))
        {
            var cat = new ProductTreeNode { Title = catGrp.Key, ProductCount = catGrp.Count(), IsExpanded = expand };
            foreach (var vendorGrp in catGrp.GroupBy(t => Norm(t.Vendor, NoVendor)).OrderBy(g => g.Key, Ci))
            {
                var vendor = new ProductTreeNode { Title = vendorGrp.Key, ProductCount = vendorGrp.Count(), IsExpanded = expand };
                foreach (var lineGrp in vendorGrp.GroupBy(t => Norm(t.ProductLine, NoProductLine)).OrderBy(g => g.Key, Ci))
                {
                    var line = new ProductTreeNode { Title = lineGrp.Key, ProductCount = lineGrp.Count(), IsExpanded = expand };
                    foreach (var p in lineGrp.OrderBy(ProductDisplayName, Ci))
                    {
                        // Leaf titles leave out the model, which goes into Subtitle instead, even
                        // though sorting used ProductDisplayName. DeviceTypeKey carries the
                        // product type key for the leaf.
                        line.Children.Add(new ProductTreeNode
                        {
                            Title = string.IsNullOrWhiteSpace(p.Name) ? (p.DeviceType ?? "(unnamed)") : p.Name!,
                            Subtitle = p.Model,
                            DeviceTypeKey = p.DeviceType
                        });
                    }
                    vendor.Children.Add(line);
                }
                cat.Children.Add(vendor);
            }
            Tree.Add(cat);
        }
    }

    /// <summary>
    /// Rows are ordered by Title, or by Code when Title is null. An empty-string Title does not
    /// fall back. Counts come from CountMatching against _all.
    /// </summary>
    private void BuildTaxonomy()
    {
        Vendors.Clear();
        foreach (var v in _vendorRecords.OrderBy(v => v.Title ?? v.Code, Ci))
            Vendors.Add(new CatalogVendorRow { Model = v, ProductCount = CountMatching(v.Title, v.Code, t => t.Vendor) });

        Categories.Clear();
        foreach (var c in _categoryRecords.OrderBy(c => c.Title ?? c.Code, Ci))
            Categories.Add(new CatalogCategoryRow { Model = c, ProductCount = CountMatching(c.Title, c.Code, t => t.Category) });

        OnPropertyChanged(nameof(VendorCount));
        OnPropertyChanged(nameof(CategoryCount));
    }

    /// <summary>
    /// A blank selection or "All" lists every product record. Otherwise only records whose
    /// normalized major category equals the selection are kept.
    /// </summary>
    private void ApplyProductFilter()
    {
        var major = SelectedMajorCategoryFilter;
        IEnumerable<CatalogProduct> items = _productRecords;
        if (!string.IsNullOrWhiteSpace(major) && !string.Equals(major, "All", CiCmp))
            items = items.Where(p => string.Equals(NormalizeMajor(p.MajorCategory), major, CiCmp));

        Products.Clear();
        foreach (var p in items.OrderBy(p => p.Title ?? p.Code, Ci))
            Products.Add(new CatalogProductRow { Model = p });
    }

    /// <summary>
    /// Any value other than accessory, lock or service, including null, empty or something unknown
    /// like "hardware", counts as "Product".
    /// </summary>
    private static string NormalizeMajor(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "accessory" => "Accessory",
        "lock" => "Lock",
        "service" => "Service",
        _ => "Product"
    };

    /// <summary>Product count for a taxonomy entry, derived from its label vs the products'
    /// resolved names (no numeric id joins the three snapshot tables).</summary>
    private int CountMatching(string? title, string? code, Func<ProductType, string?> field) =>
        _all.Count(t =>
        {
            var v = field(t);
            if (string.IsNullOrWhiteSpace(v)) return false;
            // First rule: the trimmed field equals the entry's trimmed title, ignoring case. A
            // product that satisfies both rules is still counted once.
            if (!string.IsNullOrWhiteSpace(title) && string.Equals(v.Trim(), title.Trim(), CiCmp)) return true;
            // Second rule: the field's slug equals the code. For example, a vendor field "North
            // Gate Ltd." slugifies to "north-gate-ltd" and matches a code "north-gate-ltd".
            return !string.IsNullOrWhiteSpace(code) && string.Equals(Slugify(v), code, CiCmp);
        });

    /// <summary>Floorplan group IDs available to panel topics. Product-line catalog's
    /// floorplan.group wins; missing-group products fall back to their category.</summary>
    internal IReadOnlyList<string> FloorplanGroupsInUse() =>
        _all.Select(t =>
            {
                // Products without an object-valued "floorplan" extra field contribute nothing, so
                // the category fallback applies only when that object exists but GroupOf returns
                // null.
                if (!t.ExtraFields.TryGetValue("floorplan", out var floorplan) || floorplan.ValueKind != JsonValueKind.Object) return null;
                var taken = FloorplanDesign.GroupOf(floorplan);
                // Distinct compares ordinally, so "Doors" and "doors" both remain and only the
                // final sort ignores case.
                return taken ?? (string.IsNullOrWhiteSpace(t.Category) ? null : t.Category.Trim());
            })
            .Where(group => group is not null).Select(group => group!).Distinct(StringComparer.Ordinal)
            .OrderBy(group => group, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Every non-alphanumeric character becomes a dash, runs of dashes collapse, and dashes at
    /// either end are trimmed. For example, " Smart  Lock/Pro " becomes "smart--lock-pro" and then
    /// "smart-lock-pro".
    /// </summary>
    private static string Slugify(string value)
    {
        var chars = (value ?? "").Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray();
        var slug = new string(chars);
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        return slug.Trim('-');
    }

    // ---- Commands ----

    [RelayCommand]
    private async Task NewProductTypeAsync()
    {
        // Navigation happens before the editor's LoadAsync is awaited, so the editor page shows
        // while its data is still loading.
        var editor = new ProductTypeEditorViewModel(this, deviceType: null);
        NavigationService.Instance.NavigateTo(editor, "New Device Type");
        await editor.LoadAsync();
    }

    [RelayCommand]
    private async Task EditProductTypeAsync(string? deviceType)
    {
        // Blank keys are ignored because the editor is looked up by device type.
        if (string.IsNullOrWhiteSpace(deviceType)) return;
        var editor = new ProductTypeEditorViewModel(this, deviceType);
        NavigationService.Instance.NavigateTo(editor, deviceType);
        await editor.LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteProductTypeAsync(string? deviceType)
    {
        if (string.IsNullOrWhiteSpace(deviceType)) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (await ApiService.Instance.DeleteProductTypeAsync(deviceType))
            {
                // After a successful delete the entry is removed locally instead of reloading,
                // matching DeviceType while ignoring case. Product rows are not refiltered because
                // _productRecords is unchanged, and BuildDocuments rebuilds from _assetsAll.
                _all.RemoveAll(t => string.Equals(t.DeviceType, deviceType, CiCmp));
                BuildTaxonomy();
                ApplyFilter();
                BuildDocuments();
                OnPropertyChanged(nameof(TotalCount));
            }
            else
            {
                // The API returned false without throwing, so nothing is removed locally.
                ErrorMessage = $"Failed to delete '{deviceType}'.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete '{deviceType}': {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(CatalogDocument? doc)
    {
        // A missing document or blank URL is a silent no-op. A URL that is not absolute is
        // reported, because the launcher needs an absolute Uri.
        if (doc == null || string.IsNullOrWhiteSpace(doc.Url)) return;
        if (!Uri.TryCreate(doc.Url, UriKind.Absolute, out var uri))
        {
            ErrorMessage = $"'{doc.Title}' has a relative URL ({doc.Url}) and cannot be opened directly.";
            return;
        }

        // When no top-level is available, nothing is launched and no error is shown.
        var launcher = GetTopLevel()?.Launcher;
        if (launcher != null) await launcher.LaunchUriAsync(uri);
    }

    /// <summary>
    /// In desktop mode this uses the main window. In single-view mode it resolves the top-level
    /// from the main view. Otherwise it returns null.
    /// </summary>
    private static TopLevel? GetTopLevel()
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
        if (lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.MainWindow;
        if (lifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime singleView && singleView.MainView != null)
            return TopLevel.GetTopLevel(singleView.MainView);
        return null;
    }

    // ---- Vendors / Categories / Products nav commands ----

    [RelayCommand]
    private void NewVendor()
    {
        // The cast picks the vendor constructor overload, because a bare null would be ambiguous
        // with the category overload.
        var editor = new CatalogEntityEditorViewModel(this, (CatalogVendor?)null);
        NavigationService.Instance.NavigateTo(editor, "New Vendor");
    }

    [RelayCommand]
    private void EditVendor(CatalogVendor? vendor)
    {
        if (vendor == null) return;
        var editor = new CatalogEntityEditorViewModel(this, vendor);
        // The page title falls back from Title to Code to "Vendor".
        NavigationService.Instance.NavigateTo(editor, vendor.Title ?? vendor.Code ?? "Vendor");
    }

    /// <summary>
    /// Deletes by Code. A null vendor or a blank code is ignored in DeleteTaxonomyAsync.
    /// </summary>
    [RelayCommand]
    private Task DeleteVendorAsync(CatalogVendor? vendor) =>
        DeleteTaxonomyAsync(vendor?.Code, ApiService.Instance.DeleteCatalogVendorAsync, "vendor");

    [RelayCommand]
    private void EditProductLink(CatalogProduct? product)
    {
        if (product == null) return;
        // The editor receives the full product record list along with the chosen product.
        var editor = new ProductLinkEditorViewModel(this, product, _productRecords);
        NavigationService.Instance.NavigateTo(editor, product.Title ?? product.Code ?? "Product");
    }

    [RelayCommand]
    private void NewCategory()
    {
        var editor = new CatalogEntityEditorViewModel(this, (CatalogCategory?)null);
        NavigationService.Instance.NavigateTo(editor, "New Category");
    }

    [RelayCommand]
    private void EditCategory(CatalogCategory? category)
    {
        if (category == null) return;
        var editor = new CatalogEntityEditorViewModel(this, category);
        NavigationService.Instance.NavigateTo(editor, category.Title ?? category.Code ?? "Category");
    }

    [RelayCommand]
    private Task DeleteCategoryAsync(CatalogCategory? category) =>
        DeleteTaxonomyAsync(category?.Code, ApiService.Instance.DeleteCatalogCategoryAsync, "category");

    /// <summary>
    /// On success this does a full reload rather than a local removal, because the taxonomy tables
    /// have to be fetched again. The nested LoadAsync handles its own errors and IsLoading, so the
    /// outer catch only sees failures from the delete call.
    /// </summary>
    private async Task DeleteTaxonomyAsync(string? code, Func<string, Task<bool>> delete, string label)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (await delete(code)) await LoadAsync();
            else ErrorMessage = $"Failed to delete {label} '{code}'.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete {label} '{code}': {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ---- Documents nav commands ----

    [RelayCommand]
    private void NewDocument()
    {
        // With no existing document and no device type, the editor starts blank and can choose
        // from every asset product.
        var editor = new DocumentEditorViewModel(this, _assetsAll, null, null);
        NavigationService.Instance.NavigateTo(editor, "New Document");
    }

    [RelayCommand]
    private void AddDocumentForProduct(string? deviceType)
    {
        if (string.IsNullOrWhiteSpace(deviceType)) return;
        // Passes the device type so the new document is tied to that product from the start.
        var editor = new DocumentEditorViewModel(this, _assetsAll, null, deviceType);
        NavigationService.Instance.NavigateTo(editor, "New Document");
    }

    [RelayCommand]
    private void EditDocument(CatalogDocument? doc)
    {
        if (doc == null) return;
        var editor = new DocumentEditorViewModel(this, _assetsAll, doc, null);
        NavigationService.Instance.NavigateTo(editor, doc.Title);
    }

    [RelayCommand]
    private async Task DeleteDocumentAsync(CatalogDocument? doc)
    {
        // Documents without an owning product key cannot be deleted, because both deletion paths
        // are keyed by it.
        if (doc?.DeviceTypeKey is not { } key || string.IsNullOrWhiteSpace(key)) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Image entries come from the product's ImageUrl rather than a document record. They
            // are removed by editing and saving the product type instead of calling the document
            // delete endpoint.
            if (string.Equals(doc.Source, "Image", StringComparison.OrdinalIgnoreCase))
            {
                var product = await DocumentEditorViewModel.LoadAndEnsureAsync(key);
                if (product is null)
                {
                    ErrorMessage = $"Product '{key}' not found.";
                    // This return happens inside try, so the finally block still clears IsLoading.
                    return;
                }
                DocumentEditorViewModel.RemoveOriginal(product, doc);
                await ApiService.Instance.UpdateProductTypeAsync(key, product);
            }
            else
                await ApiService.Instance.DeleteCatalogDocumentAsync(doc.Title, doc.Url, new[] { key });
            // Reloads after either path so the lists and counts reflect the server state.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete document: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only the tree depends on SearchText, so only ApplyFilter reruns.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// The index of the Tags sub-tab, compared against SelectedTab.
    /// </summary>
    private const int TagsTab = 5;

    partial void OnSelectedTabChanged(int value)
    {
        // The flag is set before loading starts, so switching back and forth triggers the load
        // only once.
        if (value != TagsTab || _tagsLoaded) return;
        _tagsLoaded = true;
        Tags.LoadAsync();
    }

    /// <summary>
    /// These labels serve as group keys. A product whose category is literally "Uncategorised"
    /// merges with products that have a blank category.
    /// </summary>
    private const string NoCategory = "Uncategorised";
    private const string NoVendor = "Unknown vendor";
    private const string NoProductLine = "(no product line)";
    /// <summary>
    /// Each filter hook reruns only the filter that reads its value.
    /// </summary>
    partial void OnSelectedMajorCategoryFilterChanged(string value) => ApplyProductFilter();
    partial void OnDocumentSearchTextChanged(string value) => ApplyDocumentFilter();
    partial void OnSelectedDocumentKindChanged(string value) => ApplyDocumentFilter();
}
