using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    /// <summary>
    /// The create/edit form for a document, as a routed page:
    /// <see cref="CancelCommand"/> goes back to where it was opened from.
    /// <see cref="Kind"/> picks what the document is; a Picture is written to
    /// each selected product's own image rather than filed in a passport.
    /// <see cref="Products"/> is a many-to-many picker.
    ///
    /// An existing document autosaves while the page is open; a new one is
    /// only written by <see cref="CreateAsync"/>, which reports why it refuses
    /// while autosave refuses silently. <see cref="WriteAsync"/> writes only to
    /// the products actually ticked, routing non-picture saves through
    /// <see cref="ApiService.SaveCatalogDocumentAsync"/>.
    /// </summary>
    public partial class DocumentEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
    {
        private readonly ProductManagerViewModel _manager;

        /// <summary>
        /// The (Title, Url) of the row as last saved — the key the gateway
        /// searches from. Null for a new document.
        /// </summary>
        private (string Title, string Url)? _committedIdentity;

        /// <summary>
        /// True for a brand-new document, which autosave never writes.
        /// </summary>
        [ObservableProperty] private bool _isNew;

        [ObservableProperty] private bool _isSaving;
        [ObservableProperty] private string? _errorMessage;

        public RouteInfo Route { get; }

        /// <summary>The one kind with its own rules: a picture is written to
        /// each selected product's own <see cref="ProductType.ImageUrl"/>, not
        /// filed in a passport's documentation list.</summary>
        public bool IsPicture => string.Equals(Kind, "Picture", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A read-only sentence naming the one linked product, counting the
        /// linked products, or saying that none is linked yet.
        /// </summary>
        public string LinkedProductLabel
        {
            get
            {
                // One ticked product is named, zero prompts for a selection, and two or more are
                // only counted.
                var n = Products.Count(p => p.IsSelected);
                return n == 1
                    ? $"Linked to 1 product: {Products.First(p => p.IsSelected).Display}"
                    : n == 0
                        ? "Not linked yet — select one or more products below"
                        : $"Linked to {n} products";
            }
        }

        private string _committed = "";

        public ObservableCollection<string> Kinds { get; } = new()
        {
            "Picture", "Brochure", "Manual", "Document",
        };

        public ObservableCollection<SelectableProduct> Products { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPicture))]
        private string _kind = "Document";
        [ObservableProperty] private string _title = "";
        [ObservableProperty] private string _language = "en";
        /// <summary>For a picture this is the image URL — written to each
        /// selected product's own ImageUrl — rather than an attached file.</summary>
        [ObservableProperty] private string _url = "";

        public AutoSaveCoordinator AutoSave { get; }

        /// <summary>Null for a new document. A new one has no committed
        /// baseline: leaving it is not a silent save.</summary>
        public DocumentEditorViewModel(ProductManagerViewModel manager,
            IEnumerable<ProductType> products, CatalogDocument? doc,
            string? presetProductKey = null)
        {
            // The coordinator is created first, because the population below runs inside its
            // Suspend.
            AutoSave = new AutoSaveCoordinator(this, "ProductManager");

            _manager = manager;
            IsNew = doc == null;

            // Products with no DeviceType have nothing to pick: DeviceType is
            // the key a selection is written under. Listed by display name.
            var items = products.Where(p => !string.IsNullOrWhiteSpace(p.DeviceType))
                .Select(p => new SelectableProduct { Key = p.DeviceType!, Display = DisplayName(p) })
                .OrderBy(o => o.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An existing document preselects every product that carries it;
            // a new one takes the opener's preset product, if any.
            var selected = doc != null
                ? products.Where(p => ProductCarries(p, doc))
                    .Select(p => p.DeviceType)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : !string.IsNullOrWhiteSpace(presetProductKey)
                    ? new HashSet<string>(new[] { presetProductKey! }, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Setting IsSelected and the loaded fields here must not start a save.
            using (AutoSave.Suspend())   // populating the list is not an edit
            {
                foreach (var item in items)
                {
                    item.IsSelected = selected.Contains(item.Key);

                    // Selecting a product changes what the document would be
                    // linked to, so the label beside it has to follow — it is
                    // the only place this form says which products those are.
                    item.PropertyChanged += (_, e) =>
                    {
                        // Only selection changes affect the label. Other property changes on an
                        // item are ignored.
                        if (e.PropertyName == nameof(SelectableProduct.IsSelected))
                            OnPropertyChanged(nameof(LinkedProductLabel));
                    };
                    Products.Add(item);
                }

                if (doc != null)
                {
                    Kind = doc.Kind;
                    Title = doc.Title;
                    Url = doc.Url ?? "";
                    // A stored document with no language loads as empty, not as the "en" default.
                    Language = doc.Language ?? "";
                }
            }

            // Each existing document gets its own route key from its title and URL. Every new
            // document shares "documentCreate".
            Route = new RouteInfo(IsNew ? "documentCreate" : $"documentEdit:{doc?.Title}:{doc?.Url}", "productManager",
                PageType.EntityDetail, HeaderMode.InApp,
                IsNew ? "New Document" : doc?.Title ?? "Document");

            // The baseline is taken after the loaded values are in place, so an unedited existing
            // document is not dirty.
            _committedIdentity = doc == null ? null : (doc.Title, doc.Url);
            _committed = Snapshot();

            // Selection changes reach autosave only because each item raises LinkedProductLabel.
            // Removing that handler would stop product ticks from being saved.
            AutoSave.Track("the document", AutoSaveTrigger.Debounced,
                new[] { nameof(Kind), nameof(Title), nameof(Language), nameof(Url), nameof(LinkedProductLabel) },
                () => IsDirty, CommitAsync, Validate);

            // A new document is written by Create, not by autosave.
            if (!IsNew)
                AutoSave.Start();
        }

        /// <summary>A product's name alone is not enough to tell variants
        /// apart, so a model, where there is one, is appended to the name.
        /// A product with no name falls back to its DeviceType.</summary>
        private static string DisplayName(ProductType p)
        {
            // A product with neither a name nor a DeviceType shows as "(unnamed)".
            var d = !string.IsNullOrWhiteSpace(p.Name) ? p.Name : p.DeviceType ?? "(unnamed)";
            return string.IsNullOrWhiteSpace(p.Model) ? d : $"{d} ({p.Model})";
        }

        private static bool ProductCarries(ProductType p, CatalogDocument doc)
        {
            // An image-sourced document is carried only through the product's ImageUrl.
            if (string.Equals(doc.Source, "Image", StringComparison.OrdinalIgnoreCase))
                return Match(p.ImageUrl, doc.Url);

            // Both URL and title must match. "== true" turns a missing passport or list into
            // false.
            var anyPassport = p.ProductPassport?.ProductDocumentation?.Any(
                x => Match(x.Url, doc.Url) && Match(x.Title, doc.Title)) == true;
            var anyManual = p.Manuals?.Any(
                x => Match(x.Url, doc.Url) && Match(x.Title, doc.Title)) == true;
            return anyPassport || anyManual;
        }

        /// <summary>The products ticked right now — what a bare Save will touch.</summary>
        private IReadOnlyList<string> SelectedKeys =>
            Products.Where(p => p.IsSelected).Select(p => p.Key).ToList();

        /// <summary>
        /// The five fields are serialised as one JSON array. Keys are sorted case-insensitively, so
        /// ticking "B" then "A" gives the same snapshot as "A" then "B":
        /// ["Document","Spec","en","","A,B"].
        /// </summary>
        private string Snapshot() =>
            JsonSerializer.Serialize(new[] { Kind, Title, Language, Url,
                string.Join(",", SelectedKeys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)) });

        /// <summary>
        /// This is always false for a new document, so autosave has nothing to write until Create
        /// has run.
        /// </summary>
        private bool IsDirty => !IsNew && !string.Equals(Snapshot(), _committed, StringComparison.Ordinal);

        /// <summary>Why a bare Save would refuse — surfaced only by an
        /// explicit one, as with the other editors.</summary>
        private string? Validate()
        {
            // Checks run in this order, and only the first failing message is returned.
            if (SelectedKeys.Count == 0)
                return "Select at least one product to link the document to";

            if (IsPicture && string.IsNullOrWhiteSpace(Url))
                return "A picture needs a URL";

            // For any kind other than Picture, either a title or a URL is enough.
            if (string.IsNullOrWhiteSpace(Url) && string.IsNullOrWhiteSpace(Title))
                return "Enter a title or a URL";

            return null;
        }

        private async Task CommitAsync()
        {
            // The snapshot is taken before the write, and the baseline moves only once the write
            // has finished. An edit made during the await therefore still counts as dirty and is
            // saved on the next round. If the write throws, the baseline stays where it was, so
            // the same change is retried.
            var sent = Snapshot();
            await WriteAsync(SelectedKeys);
            _committed = sent;
        }

        /// <summary>
        /// Does the actual write for a given product selection and nothing
        /// else, so Create (which reports failure in <see cref="ErrorMessage"/>)
        /// and autosave (which silently leaves the baseline behind to retry)
        /// pay for the save through exactly the same path.
        ///
        /// A picture sets the ImageUrl of each product in
        /// <paramref name="selected"/>; any other kind goes through
        /// <see cref="ApiService.SaveCatalogDocumentAsync"/>, searched from the
        /// identity last saved, which is then moved to the new title and URL.
        /// </summary>
        private async Task WriteAsync(IReadOnlyList<string> selected)
        {
            var url = Url?.Trim() ?? "";
            // A blank title is saved as the kind name, so a manual with no title is filed as
            // "Manual".
            var title = string.IsNullOrWhiteSpace(Title) ? Kind : Title.Trim();
            var language = string.IsNullOrWhiteSpace(Language) ? null : Language.Trim();
            var type = KindToType(Kind);

            if (IsPicture)
            {
                // Each product is loaded whole and written back in turn. If one fails, the ones
                // before it stay written and the exception reaches the caller.
                foreach (var key in selected)
                {
                    var product = await LoadAndEnsureAsync(key)
                        ?? throw new InvalidOperationException($"Product '{key}' could not be read from the catalog.");
                    product.ImageUrl = url;
                    await ApiService.Instance.UpdateProductTypeAsync(key, product);
                }
                // A picture has no passport row, so the committed identity is left as it is.
                return;
            }

            var doc = new DppDocument { Type = type, Title = title, Url = url, Language = language };
            await ApiService.Instance.SaveCatalogDocumentAsync(doc, selected, _committedIdentity);
            // The next save must search from what was just written, not from the identity the page
            // opened with. Otherwise a second rename would look for a row that no longer exists.
            // This uses the trimmed title, or the kind name when the title was blank.
            _committedIdentity = (doc.Title, doc.Url);
        }

        [RelayCommand]
        private async Task CreateAsync()
        {
            // An explicit Create shows the validation message, which autosave would drop.
            var blocked = Validate();
            if (blocked != null)
            {
                ErrorMessage = blocked;
                return;
            }

            IsSaving = true;
            ErrorMessage = null;
            try
            {
                await WriteAsync(SelectedKeys);
                if (_manager != null)
                    await _manager.RefreshAsync();
                // The page is left only after a successful write. On failure it stays open with
                // the message.
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex) { ErrorMessage = $"Create failed: {ex.Message}"; }
            finally { IsSaving = false; }
        }

        [RelayCommand]
        private void Cancel() => NavigationService.Instance.GoBack();

        // ---- local file upload ---------------------------------------------
        //
        // Reads whichever product is currently selected rather than taking the
        // key as a command parameter: this command is reachable from anywhere
        // on the page with no natural per-row target, and the selection is
        // what each form already shows as linked.
        [RelayCommand]
        private async Task UploadAsync()
        {
            // The upload is filed under the first selected product.
            var key = Products.FirstOrDefault(p => p.IsSelected)?.Key;
            // Products are listed by display name, so this is the first ticked product in that
            // order.
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorMessage = "Select a product before uploading.";
                return;
            }

            var storage = GetStorageProvider();
            // With no window or view to host a picker, the command does nothing.
            if (storage == null) return;

            var patterns = IsPicture
                ? new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.svg" }
                : new[] { "*.pdf", "*.png", "*.jpg", "*.jpeg" };

            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select file",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Files") { Patterns = patterns } },
            });
            // A cancelled picker returns no files and changes nothing.
            if (files == null || files.Count == 0) return;

            var file = files[0];
            try
            {
                IsSaving = true;
                ErrorMessage = null;

                // The file is buffered in memory first. The position goes back to 0 because the
                // copy leaves it at the end, and the upload would otherwise read nothing.
                await using var stream = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                ms.Position = 0;

                var url = await ApiService.Instance.UploadProductTypeMediaAsync(
                    key, file.Name, ms, GuessContentType(file.Name));

                // An empty result leaves the URL and title as they were.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    Url = url;
                    // The title is taken from the file name only when none was entered, so
                    // "manual-v2.pdf" becomes "manual-v2".
                    if (string.IsNullOrWhiteSpace(Title))
                        Title = Path.GetFileNameWithoutExtension(file.Name);
                }
            }
            catch (Exception ex) { ErrorMessage = $"Upload failed: {ex.Message}"; }
            finally { IsSaving = false; }
        }

        /// <summary>
        /// Loads a product whole and makes sure its passport, documentation
        /// list and manual list exist. The catalog list this editor's product
        /// list is built from only carries a few fields, and
        /// <see cref="ApiService.UpdateProductTypeAsync"/> on such a partial
        /// object blanks the rest of its document, so a summary-only record is
        /// refused. Returns null when the product is not found. Public so other
        /// editors run the same guard.
        /// </summary>
        public static async Task<ProductType?> LoadAndEnsureAsync(string key)
        {
            var loaded = await ApiService.Instance.GetProductTypeAsync(key, false);
            if (loaded == null)
                return null;
            if (!ProductTypeEditorViewModel.IsWholeRecord(loaded))
                throw new InvalidOperationException(
                    $"Only the summary fields of product '{key}' could be read, so it " +
                    "cannot be written back without blanking its passport, media and " +
                    "published flag.");

            // The three lists are created when missing, so callers can add to them without null
            // checks.
            loaded.ProductPassport ??= new ProductPassport();
            loaded.ProductPassport.ProductDocumentation ??= new ObservableCollection<DppDocument>();
            loaded.Manuals ??= new ObservableCollection<ManualLink>();
            return loaded;
        }

        /// <summary>
        /// Removes the original row from the product so a rename does not
        /// leave the old title behind as well as the new one. Where the row
        /// lives follows its Source: the product's image, its manuals, or
        /// its passport's documentation.
        /// </summary>
        public static void RemoveOriginal(ProductType p, CatalogDocument orig)
        {
            // Source is compared exactly here. Anything other than "Image" or "Manual", including
            // null, is treated as passport documentation.
            switch (orig.Source)
            {
                case "Image":
                    if (string.Equals(p.ImageUrl, orig.Url, StringComparison.OrdinalIgnoreCase))
                        p.ImageUrl = null;
                    return;

                case "Manual":
                    var manual = p.Manuals?.FirstOrDefault(
                        x => Match(x.Url, orig.Url) && Match(x.Title, orig.Title));
                    if (manual != null)
                        p.Manuals!.Remove(manual);
                    return;

                default:
                    var doc = p.ProductPassport?.ProductDocumentation?.FirstOrDefault(
                        x => Match(x.Url, orig.Url) && Match(x.Title, orig.Title));
                    if (doc != null)
                        p.ProductPassport!.ProductDocumentation!.Remove(doc);
                    return;
            }
        }

        /// <summary>
        /// Null and whitespace count as empty, and case is ignored, so " A.pdf" matches "a.pdf".
        /// </summary>
        private static bool Match(string? a, string? b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the picker's kind name to the passport entry's type string;
        /// "Manual" is filed as "UserManual".
        /// </summary>
        private static string KindToType(string kind) => kind switch
        {
            "Brochure" => "Brochure",
            "Manual" => "UserManual",
            "Picture" => "Image",
            _ => "Document",
        };

        private static string GuessContentType(string fileName)
        {
            // The name is lowercased so ".PNG" matches. Any extension not listed falls back to
            // application/octet-stream.
            var lower = fileName.ToLowerInvariant();
            if (lower.EndsWith(".png")) return "image/png";
            if (lower.EndsWith(".webp")) return "image/webp";
            if (lower.EndsWith(".svg")) return "image/svg+xml";
            if (lower.EndsWith(".pdf")) return "application/pdf";
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return "image/jpeg";
            return "application/octet-stream";
        }

        private static IStorageProvider? GetStorageProvider()
        {
            // On desktop the picker comes from the main window. In a single-view lifetime it comes
            // from the top level hosting the main view.
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
                return desktop.MainWindow?.StorageProvider;
            if (lifetime is ISingleViewApplicationLifetime single && single.MainView != null)
                return Avalonia.Controls.TopLevel.GetTopLevel(single.MainView)?.StorageProvider;
            return null;
        }
    }
}
