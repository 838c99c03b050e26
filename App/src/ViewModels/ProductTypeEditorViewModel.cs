/*
 * Edits one device-type catalog record and its Digital Product Passport. LoadAsync reads the
 * record, fills any null parts of its object graph, and copies it into flat observable properties
 * and row collections; WriteEditorFields copies them back just before a save. Dirty checking
 * compares a text snapshot, taken at load and after each successful write, against a fresh one.
 * The auto-save coordinator is given the tracked property names, IsDirty, CommitAsync and
 * Validate, and is started only after an existing record loads complete enough to be written
 * whole. New records skip auto-save and are sent once through CreateAsync. Floorplan edits from
 * the designer land in the model's extra fields and are written as a patch against the block last
 * known on the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    /// <summary>
    /// View model for a catalog row: the device type key, its template materials and its Digital
    /// Product Passport.
    ///
    /// Saving is automatic and debounced on <see cref="AutoSave"/>. The write is one body, so after
    /// a load the editor only saves when the record was complete enough to be the whole body:
    /// saving a summary-only row would blank the catalog's media references and its published flag,
    /// because those fields live in the full passport the summary does not carry.
    /// </summary>
    public partial class ProductTypeEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
    {
        /// <summary>
        /// Indented output, shared by the JSON text boxes and by the model part of the snapshot.
        /// </summary>
        private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

        /// <summary>
        /// Property names handed to AutoSave.Track. Row collections and the floorplan raise no
        /// property change of their own, so SectionRevision and DesignRevision carry those edits. A
        /// new editable property must be added here and also to Snapshot, ReadEditorFields and
        /// WriteEditorFields.
        /// </summary>
        private static readonly string[] TrackedFields =
        {
            nameof(DeviceTypeKey), nameof(Name), nameof(Vendor), nameof(Category), nameof(DeviceClass),
            nameof(ProductLine), nameof(ModelName), nameof(Description), nameof(Published), nameof(ImageUrl),
            nameof(CertificationsText), nameof(ProductName), nameof(Brand), nameof(Sku), nameof(Ean),
            nameof(ManufacturerName), nameof(ManufacturerId), nameof(ExpectedLifespanValueText),
            nameof(ExpectedLifespanUnit), nameof(WarrantyMonthsText), nameof(WarrantyDurationText),
            nameof(WarrantyUnit), nameof(LogisticsData), nameof(DataStandards), nameof(Interoperability),
            nameof(UpdatesAndVersionControl), nameof(ScriptTriggersText), nameof(DeviceSchemaJson),
            nameof(DeviceUiSchemaJson), nameof(DataExampleJson), nameof(SectionRevision), nameof(DesignRevision),
        };

        /// <summary>
        /// Null when the editor was opened without a list. It is then skipped for the refresh after
        /// create and for catalog-wide floorplan groups.
        /// </summary>
        private readonly ProductManagerViewModel? _manager;
        /// <summary>
        /// The key the record was opened with. Writes go to this key even if the key field is
        /// edited. Null or blank marks a new record.
        /// </summary>
        private readonly string? _originalDeviceType;
        /// <summary>
        /// Snapshot at load or after the last successful write. While it is null, IsDirty is false.
        /// </summary>
        private string? _committed;
        /// <summary>
        /// Floorplan block as last known on the server, set at load and after each write.
        /// BodyForWrite diffs the wanted block against it.
        /// </summary>
        private JsonElement? _serverFloorplan;

        /// <summary>
        /// The record being edited. EnsureGraph fills its null parts so the field copies can
        /// dereference nested passport parts without checks. Replacing it refreshes the design
        /// summary.
        /// </summary>
        [ObservableProperty]
        private ProductType _model = new ProductType();

        /// <summary>
        /// Set once in the constructor. A new record is never read, never auto-saved, and is sent
        /// through CreateAsync.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanReload))]
        private bool _isNew;

        /// <summary>
        /// While true, the designer cannot be opened.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Raised during create and media upload. The auto-save write does not set it.
        /// </summary>
        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private string? _errorMessage;

        /// <summary>
        /// Whether the editor may write the record back. False when only the summary arrived, or
        /// when the read failed and the editor holds an empty template, because either write would
        /// drop what the record has that the editor is not showing.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanReload))]
        private bool _isEditable;

        /// <summary>
        /// Trimmed on write and required by Validate. Media uploads use this typed key, not the
        /// original one.
        /// </summary>
        [ObservableProperty]
        private string _deviceTypeKey = "";

        [ObservableProperty]
        private string _name = "";

        [ObservableProperty]
        private string _vendor = "";

        [ObservableProperty]
        private string _category = "";

        [ObservableProperty]
        private string _deviceClass = "";

        [ObservableProperty]
        private string _productLine = "";

        [ObservableProperty]
        private string _modelName = "";

        [ObservableProperty]
        private string _description = "";

        [ObservableProperty]
        private bool _published;

        [ObservableProperty]
        private string _imageUrl = "";

        /// <summary>
        /// One certification per line. SplitLines turns it back into a list on write.
        /// </summary>
        [ObservableProperty]
        private string _certificationsText = "";

        // Product identification.
        [ObservableProperty]
        private string _productName = "";

        [ObservableProperty]
        private string _brand = "";

        [ObservableProperty]
        private string _sku = "";

        [ObservableProperty]
        private string _ean = "";

        [ObservableProperty]
        private string _manufacturerName = "";

        [ObservableProperty]
        private string _manufacturerId = "";

        // Lifespan and warranty. The text is kept as typed and only parsed on save.
        [ObservableProperty]
        private string _expectedLifespanValueText = "";

        [ObservableProperty]
        private string _expectedLifespanUnit = "";

        /// <summary>
        /// Whole months, stored on the record itself and parsed with the invariant culture. It is
        /// separate from the passport's warranty duration and unit.
        /// </summary>
        [ObservableProperty]
        private string _warrantyMonthsText = "";

        /// <summary>
        /// Parsed with ParseNumber into the passport's warranty duration, so decimals are allowed.
        /// </summary>
        [ObservableProperty]
        private string _warrantyDurationText = "";

        [ObservableProperty]
        private string _warrantyUnit = "";

        [ObservableProperty]
        private string _logisticsData = "";

        // Digital metadata.
        [ObservableProperty]
        private string _dataStandards = "";

        [ObservableProperty]
        private string _interoperability = "";

        [ObservableProperty]
        private string _updatesAndVersionControl = "";

        /// <summary>
        /// One trigger per line, like CertificationsText.
        /// </summary>
        [ObservableProperty]
        private string _scriptTriggersText = "";

        /// <summary>
        /// Indented JSON text. Blank writes null, and text that does not parse is refused by
        /// Validate before any write.
        /// </summary>
        [ObservableProperty]
        private string _deviceSchemaJson = "";

        [ObservableProperty]
        private string _deviceUiSchemaJson = "";

        [ObservableProperty]
        private string _dataExampleJson = "";

        /// <summary>
        /// Raised on every row add, remove or row property change so the coordinator notices
        /// section edits. It is left out of the snapshot, so a bump alone never makes the record
        /// dirty.
        /// </summary>
        [ObservableProperty]
        private int _sectionRevision;

        /// <summary>
        /// Raised by ApplyDesign when the floorplan actually changes. It both refreshes the design
        /// summary and wakes the coordinator.
        /// </summary>
        [ObservableProperty]
        private int _designRevision;

        /// <summary>
        /// Whether the designer may be opened: only for an editable record that has finished loading.
        /// </summary>
        public bool CanOpenDesign => IsEditable && !IsLoading;

        /// <summary>
        /// Why the designer cannot be opened, for the header above the buttons. Empty while it can.
        /// </summary>
        public string DesignHint => CanOpenDesign ? "" : Localizer.Instance["ProductDesign_Section_NotEditable"];

        /// <summary>
        /// Set by RefreshDesign from the current floorplan, key, name and category.
        /// </summary>
        [ObservableProperty]
        private string _designSummary = "";

        [ObservableProperty]
        private DesignThumbnailSpec? _designThumbnail;

        [ObservableProperty]
        private bool _hasDesign;

        /// <summary>
        /// Mirrors the description's refused state, computed in RefreshDesign.
        /// </summary>
        [ObservableProperty]
        private bool _designRefused;

        /// <summary>
        /// Row lists for the passport sections. WatchSections hooks each one so that every row's
        /// edits raise SectionRevision.
        /// </summary>
        public ObservableCollection<DppMaterialRow> Materials { get; } = new();
        public ObservableCollection<DppEnvironmentalImpactRow> EnvironmentalImpacts { get; } = new();
        public ObservableCollection<DppDocumentRow> Documents { get; } = new();
        public ObservableCollection<DppEndOfLifeOptionRow> EndOfLifeOptions { get; } = new();
        public ObservableCollection<DppNamedItemRow> RegulatoryCompliance { get; } = new();
        public ObservableCollection<DppNamedItemRow> QualityCertifications { get; } = new();
        public ObservableCollection<DppSupplierRow> Suppliers { get; } = new();

        /// <summary>
        /// The route key differs between create and edit, and embeds the record key when editing.
        /// </summary>
        public RouteInfo Route { get; }

        /// <summary>
        /// Tracks this editor's fields, but does not run until LoadAsync starts it.
        /// </summary>
        public AutoSaveCoordinator AutoSave { get; }

        /// <summary>Reads the whole record; the flag asks for a fresh read.</summary>
        internal Func<string, bool, Task<ProductType?>> ReadRecord { get; set; } = (key, refresh) => ApiService.Instance.GetProductTypeAsync(key, refresh);

        /// <summary>Writes the record under its original key.</summary>
        internal Func<string, ProductType, Task> WriteRecord { get; set; } = (key, body) => ApiService.Instance.UpdateProductTypeAsync(key, body);

        /// <summary>Where <see cref="OpenDesignCommand"/> goes.</summary>
        internal Action<ProductDesignViewModel> OpenDesignPage { get; set; } = page => NavigationService.Instance.NavigateTo(page, "");

        /// <summary>
        /// Opens an editor for an existing key, or for a new record when the key is null or blank.
        /// No data is read until LoadAsync runs.
        /// </summary>
        public ProductTypeEditorViewModel(ProductManagerViewModel? manager, string? deviceType)
        {
            // Created first because the other setup steps and Track use it.
            AutoSave = new AutoSaveCoordinator(this, "ProductManager");
            _manager = manager;
            _originalDeviceType = deviceType;
            // Whitespace counts as no key, so "  " opens a new-record editor.
            IsNew = string.IsNullOrWhiteSpace(deviceType);

            // Each edited record gets its own route key, for example "productTypeEdit:sensor-x";
            // every new-record editor shares one key.
            string key = IsNew ? "productTypeCreate" : $"productTypeEdit:{deviceType}";
            Route = new RouteInfo(key, "productManager", PageType.EntityDetail, HeaderMode.InApp, IsNew ? "New Device Type" : deviceType ?? "Device Type");
            // Hooked before any rows exist, so the rows FillSection adds during load get their
            // change handlers.
            WatchSections();
            // Subscribes to this object's own property changes and computes the initial, empty
            // design state.
            InitDesign();
            // Debounced: edits are gathered and saved after a pause. The coordinator decides
            // dirtiness by calling IsDirty, not by the change itself.
            AutoSave.Track("the device type", AutoSaveTrigger.Debounced, TrackedFields, () => IsDirty, CommitAsync, Validate);
        }

        /// <summary>
        /// Reads the whole record and populates every editable field.
        ///
        /// Fails soft: a read failure leaves <see cref="IsEditable"/> false rather than letting an
        /// empty form be saved over the existing device type.
        /// </summary>
        public async Task LoadAsync(bool forceRefresh = false)
        {
            // Blocks the designer until the load ends, including on failure.
            IsLoading = true;
            ErrorMessage = null;

            try
            {
                // A new record, or a missing key, skips the read and leaves loaded null.
                ProductType? loaded = IsNew || _originalDeviceType is null
                    ? null
                    : await ReadRecord(_originalDeviceType, forceRefresh);

                // Populating the editable properties fires their change handlers, which would mark
                // the record dirty. Suspended so loading does not count as typing.
                using (AutoSave.Suspend())
                {
                    // A null read result becomes an empty template that carries only the key.
                    Model = loaded ?? new ProductType { DeviceType = _originalDeviceType };
                    // Must run before ReadEditorFields, which dereferences the passport parts.
                    EnsureGraph(Model);
                    ReadEditorFields();
                    // Baseline for the floorplan patch sent on the next write.
                    _serverFloorplan = CurrentFloorplan();
                    // Taken after the fields are filled, so IsDirty is false right after a load.
                    _committed = Snapshot();
                }

                // A failed read is treated like a summary-only one: either way the editor must not save.
                IsEditable = IsNew || IsWholeRecord(loaded);
                // The message tells the two causes apart: nothing arrived, or only the summary
                // arrived.
                if (!IsNew && !IsEditable)
                {
                    ErrorMessage = loaded is null
                        ? $"'{_originalDeviceType}' could not be read from the catalog, so it cannot be edited here. Try again once the catalog is reachable."
                        : $"Only the summary fields of '{_originalDeviceType}' arrived (name, vendor, category, product line, model), which is what the catalog answers when the full device-type route is unavailable. Editing is disabled: a save here writes the whole record, so it would blank this product's passport, media and published flag. Try again to re-read the record.";
                }

                // Auto-save starts only here and only for a complete existing record. A refused
                // load never starts it.
                if (!IsNew && IsEditable)
                {
                    AutoSave.Start();
                }
            }
            catch (Exception ex)
            {
                // A failure thrown before IsEditable is assigned leaves it at its previous value,
                // which is false on a first load.
                ErrorMessage = $"Failed to load device type: {ex.Message}";
            }
            finally
            {
                // Cleared on every path so the designer button is re-evaluated.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Offered only where a retry can help: an existing record the editor refused to save.
        /// </summary>
        public bool CanReload => !IsNew && !IsEditable;

        /// <summary>
        /// Recovery from a read that did not leave the editor editable: tries again rather than
        /// leaving the user on a form that will not save.
        /// </summary>
        [RelayCommand]
        private Task ReloadAsync() => LoadAsync(forceRefresh: true);

        /// <summary>
        /// Whether a loaded record is complete enough that writing it back is safe. The summary a
        /// list returns omits the passport, the media and the published flag, so a record without
        /// any of them is the summary and saving it would delete what the server holds there.
        /// </summary>
        internal static bool IsWholeRecord(ProductType? loaded) =>
            loaded is not null &&
            (loaded.ExtraFields.Count > 0 ||
             loaded.ProductPassport is not null ||
             loaded.Published ||
             loaded.DeviceClass is not null ||
             loaded.Description is not null ||
             loaded.ImageUrl is not null ||
             loaded.WarrantyMonths is not null ||
             loaded.DeviceSchema is not null ||
             loaded.DeviceUiSchema is not null ||
             loaded.DataExample is not null ||
             loaded.Certifications?.Count > 0 ||
             loaded.Manuals?.Count > 0 ||
             loaded.DeviceScriptTriggers?.Count > 0 ||
             loaded.DeviceScripts?.Count > 0);

        /// <summary>
        /// Copies the model into the editor properties: nulls become empty strings, lists become
        /// newline-joined text, and numbers become invariant text. It runs under auto-save
        /// suspension so the copies do not count as edits.
        /// </summary>
        private void ReadEditorFields()
        {
            var passport = Model.ProductPassport;
            var identification = passport.ProductIdentification;
            var lifespan = passport.ProductLifespan;

            DeviceTypeKey = Model.DeviceType ?? "";
            Name = Model.Name ?? "";
            Vendor = Model.Vendor ?? "";
            Category = Model.Category ?? "";
            DeviceClass = Model.DeviceClass ?? "";
            ProductLine = Model.ProductLine ?? "";
            ModelName = Model.Model ?? "";
            Description = Model.Description ?? "";
            Published = Model.Published;
            ImageUrl = Model.ImageUrl ?? "";
            // Joined with Environment.NewLine. SplitLines splits on '\n' and trims, so "A\r\nB"
            // comes back as "A" and "B".
            CertificationsText = string.Join(Environment.NewLine, Model.Certifications);
            ScriptTriggersText = string.Join(Environment.NewLine, Model.DeviceScriptTriggers);

            ProductName = identification.ProductName ?? "";
            Brand = identification.Brand ?? "";
            Sku = identification.Sku ?? "";
            Ean = identification.Ean ?? "";
            ManufacturerName = identification.Manufacturer.Name ?? "";
            ManufacturerId = identification.Manufacturer.ManufacturerID ?? "";

            // Invariant text, so 2.5 shows as "2.5" whatever the machine's culture.
            ExpectedLifespanValueText = NumberText(lifespan.ExpectedLifespan.Value);
            ExpectedLifespanUnit = lifespan.ExpectedLifespan.Unit ?? "";
            WarrantyMonthsText = Model.WarrantyMonths?.ToString(CultureInfo.InvariantCulture) ?? "";
            WarrantyDurationText = NumberText(lifespan.WarrantyInformation.Duration);
            WarrantyUnit = lifespan.WarrantyInformation.Unit ?? "";

            LogisticsData = passport.SupplyChainInformation.LogisticsData ?? "";
            DataStandards = passport.DigitalMetadata.DataStandards ?? "";
            Interoperability = passport.DigitalMetadata.Interoperability ?? "";
            UpdatesAndVersionControl = passport.DigitalMetadata.UpdatesAndVersionControl ?? "";

            // A null node shows as an empty box, and an empty box writes null again.
            DeviceSchemaJson = ToJsonText(Model.DeviceSchema);
            DeviceUiSchemaJson = ToJsonText(Model.DeviceUiSchema);
            DataExampleJson = ToJsonText(Model.DataExample);

            // Each row keeps the item's extra fields, so unknown keys survive the round trip
            // through the editor.
            FillSection(Materials, passport.MaterialComposition.MaterialList,
                m => new DppMaterialRow { Type = m.Type, Proportion = m.Proportion, HazardousSubstances = m.HazardousSubstances, Extras = m.ExtraFields });
            FillSection(EnvironmentalImpacts, passport.EnvironmentalImpact,
                e => new DppEnvironmentalImpactRow { Type = e.Type, Description = e.Description, Value = e.Value, Unit = e.Unit, Extras = e.ExtraFields });
            FillSection(Documents, passport.ProductDocumentation,
                d => new DppDocumentRow { Type = d.Type, Title = d.Title, Url = d.Url, Language = d.Language, Extras = d.ExtraFields });
            FillSection(EndOfLifeOptions, passport.EndOfLifeOptions,
                o => new DppEndOfLifeOptionRow { Type = o.Type, Description = o.Description, Extras = o.ExtraFields });
            FillSection(RegulatoryCompliance, passport.ComplianceAndCertifications.RegulatoryCompliance,
                c => new DppNamedItemRow { ComplianceName = c.ComplianceName, CertificationName = c.CertificationName, Extras = c.ExtraFields });
            FillSection(QualityCertifications, passport.ComplianceAndCertifications.QualityCertifications,
                c => new DppNamedItemRow { ComplianceName = c.ComplianceName, CertificationName = c.CertificationName, Extras = c.ExtraFields });
            FillSection(Suppliers, passport.SupplyChainInformation.SupplierDetails,
                s => new DppSupplierRow { Name = s.Name, CertificationStatus = s.CertificationStatus, Extras = s.ExtraFields });
        }

        /// <summary>
        /// The reverse of ReadEditorFields. It runs right before every snapshot-and-write and
        /// before create, so the model matches the form. Blank text becomes null.
        /// </summary>
        private void WriteEditorFields()
        {
            var passport = Model.ProductPassport;
            var identification = passport.ProductIdentification;
            var lifespan = passport.ProductLifespan;

            // The key is trimmed but never nulled, so a blank key stays "", which Validate
            // refuses.
            Model.DeviceType = DeviceTypeKey.Trim();
            Model.Name = NullIfBlank(Name);
            Model.Vendor = NullIfBlank(Vendor);
            Model.Category = NullIfBlank(Category);
            Model.DeviceClass = NullIfBlank(DeviceClass);
            Model.ProductLine = NullIfBlank(ProductLine);
            Model.Model = NullIfBlank(ModelName);
            Model.Description = NullIfBlank(Description);
            Model.Published = Published;
            Model.ImageUrl = NullIfBlank(ImageUrl);
            // Replaces the list instead of editing it. Blank lines are dropped.
            Model.Certifications = new ObservableCollection<string>(SplitLines(CertificationsText));
            Model.DeviceScriptTriggers = new ObservableCollection<string>(SplitLines(ScriptTriggersText));

            identification.ProductName = NullIfBlank(ProductName);
            identification.Brand = NullIfBlank(Brand);
            identification.Sku = NullIfBlank(Sku);
            identification.Ean = NullIfBlank(Ean);
            identification.Manufacturer.Name = NullIfBlank(ManufacturerName);
            identification.Manufacturer.ManufacturerID = NullIfBlank(ManufacturerId);

            // Unparsable text gives null here. Validate refuses such text first, so a save never
            // quietly clears a value.
            lifespan.ExpectedLifespan.Value = ParseNumber(ExpectedLifespanValueText);
            lifespan.ExpectedLifespan.Unit = NullIfBlank(ExpectedLifespanUnit);
            lifespan.WarrantyInformation.Duration = ParseNumber(WarrantyDurationText);
            lifespan.WarrantyInformation.Unit = NullIfBlank(WarrantyUnit);
            // Example: " 12 " becomes 12, while "12.5" or blank becomes null.
            Model.WarrantyMonths = int.TryParse(WarrantyMonthsText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int months) ? months : null;

            passport.SupplyChainInformation.LogisticsData = NullIfBlank(LogisticsData);
            passport.DigitalMetadata.DataStandards = NullIfBlank(DataStandards);
            passport.DigitalMetadata.Interoperability = NullIfBlank(Interoperability);
            passport.DigitalMetadata.UpdatesAndVersionControl = NullIfBlank(UpdatesAndVersionControl);

            // JsonNode.Parse throws on bad text. Validate runs first so the coordinator can refuse
            // instead.
            Model.DeviceSchema = ParseJson(DeviceSchemaJson);
            Model.DeviceUiSchema = ParseJson(DeviceUiSchemaJson);
            Model.DataExample = ParseJson(DataExampleJson);

            // Each section is rebuilt from its rows, handing the preserved extras back to the
            // model items.
            passport.MaterialComposition.MaterialList = new ObservableCollection<DppMaterial>(Materials.Select(r =>
                new DppMaterial { Type = r.Type, Proportion = r.Proportion, HazardousSubstances = r.HazardousSubstances, ExtraFields = r.Extras }));
            passport.EnvironmentalImpact = new ObservableCollection<DppEnvironmentalImpact>(EnvironmentalImpacts.Select(r =>
                new DppEnvironmentalImpact { Type = r.Type, Description = r.Description, Value = r.Value, Unit = r.Unit, ExtraFields = r.Extras }));
            passport.ProductDocumentation = new ObservableCollection<DppDocument>(Documents.Select(r =>
                new DppDocument { Type = r.Type, Title = r.Title, Url = r.Url, Language = r.Language, ExtraFields = r.Extras }));
            passport.EndOfLifeOptions = new ObservableCollection<DppEndOfLifeOption>(EndOfLifeOptions.Select(r =>
                new DppEndOfLifeOption { Type = r.Type, Description = r.Description, ExtraFields = r.Extras }));
            passport.ComplianceAndCertifications.RegulatoryCompliance = new ObservableCollection<DppNamedItem>(RegulatoryCompliance.Select(r =>
                new DppNamedItem { ComplianceName = r.ComplianceName, CertificationName = r.CertificationName, ExtraFields = r.Extras }));
            passport.ComplianceAndCertifications.QualityCertifications = new ObservableCollection<DppNamedItem>(QualityCertifications.Select(r =>
                new DppNamedItem { ComplianceName = r.ComplianceName, CertificationName = r.CertificationName, ExtraFields = r.Extras }));
            passport.SupplyChainInformation.SupplierDetails = new ObservableCollection<DppSupplier>(Suppliers.Select(r =>
                new DppSupplier { Name = r.Name, CertificationStatus = r.CertificationStatus, ExtraFields = r.Extras }));
        }

        /// <summary>
        /// The fields a save would write, as text, so dirty-checking can whole-compare like the
        /// other editors rather than enumerating which field changed.
        /// </summary>
        private string Snapshot()
        {
            // Every scalar field is rendered as a string, with Published as "1" or "0", so one
            // array holds them all.
            string scalars = JsonSerializer.Serialize(new[]
            {
                DeviceTypeKey, Name, Vendor, Category, DeviceClass, ProductLine, ModelName, Description,
                Published ? "1" : "0", ImageUrl, CertificationsText,
                ProductName, Brand, Sku, Ean, ManufacturerName, ManufacturerId,
                ExpectedLifespanValueText, ExpectedLifespanUnit, WarrantyMonthsText, WarrantyDurationText,
                WarrantyUnit, LogisticsData, DataStandards, Interoperability, UpdatesAndVersionControl,
                ScriptTriggersText, DeviceSchemaJson, DeviceUiSchemaJson, DataExampleJson,
            });

            // The row collections are serialized as they stand, so a typed row edit shows up here.
            string sections = JsonSerializer.Serialize(new object[]
            {
                Materials, EnvironmentalImpacts, Documents, EndOfLifeOptions,
                RegulatoryCompliance, QualityCertifications, Suppliers,
            });

            // The serialized model catches changes that live only in the model, such as a
            // floorplan block set by ApplyDesign in ExtraFields.
            string body = JsonSerializer.Serialize(Model, JsonWrite);
            // Plain concatenation. The result is only compared ordinally with _committed, never
            // parsed.
            return scalars + sections + body;
        }

        /// <summary>
        /// Never dirty for a new record, a refused record, or before the first load has set a
        /// baseline.
        /// </summary>
        private bool IsDirty => !IsNew && IsEditable && _committed is not null
            && !string.Equals(Snapshot(), _committed, StringComparison.Ordinal);

        /// <summary>
        /// Returns the first problem found as a message, or null when a write may go ahead. Checks
        /// run in a fixed order: key, JSON boxes, whole months, decimals, then rows.
        /// </summary>
        private string? Validate()
        {
            if (string.IsNullOrWhiteSpace(DeviceTypeKey))
            {
                return "Device Type key is required";
            }

            // A blank box is allowed, since it writes null. Otherwise the text must parse exactly
            // as ParseJson will parse it on write.
            foreach ((string text, string label) in new[]
            {
                (DeviceSchemaJson, "Device Schema"),
                (DeviceUiSchemaJson, "Device UI Schema"),
                (DataExampleJson, "Data Example"),
            })
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                try
                {
                    JsonNode.Parse(text);
                }
                catch (JsonException ex)
                {
                    return $"{label} is not valid JSON ({ex.Message})";
                }
            }

            // Uses the same trim and invariant parse as WriteEditorFields, so "12" passes and
            // "twelve" is refused.
            if (!string.IsNullOrWhiteSpace(WarrantyMonthsText) && !int.TryParse(WarrantyMonthsText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                return "Warranty (months) is not a whole number";
            }

            foreach ((string text, string label) in new[]
            {
                (ExpectedLifespanValueText, "Expected lifespan value"),
                (WarrantyDurationText, "Warranty duration"),
            })
            {
                // Goes through ParseNumber, the same as the write, so both agree on which decimal
                // separators are accepted.
                if (!string.IsNullOrWhiteSpace(text) && ParseNumber(text) is null)
                {
                    return $"{label} is not a number";
                }
            }

            // Row checks come last, after all the scalar fields pass.
            return IncompleteRow();
        }

        /// <summary>
        /// A section row needs the field the catalog requires of it, so a half-typed row is
        /// refused on write rather than dropped.
        /// </summary>
        private string? IncompleteRow()
        {
            // Checks sections in a fixed order and reports only the first one with a blank
            // required field. A document needs both a type and a URL; the other sections need one
            // field each.
            if (Documents.Any(d => string.IsNullOrWhiteSpace(d.Type) || string.IsNullOrWhiteSpace(d.Url)))
            {
                return "A documentation row needs a type and a URL";
            }
            if (Materials.Any(m => string.IsNullOrWhiteSpace(m.Type)))
            {
                return "A material row needs a type";
            }
            if (EnvironmentalImpacts.Any(e => string.IsNullOrWhiteSpace(e.Type)))
            {
                return "An environmental impact row needs a type";
            }
            if (EndOfLifeOptions.Any(o => string.IsNullOrWhiteSpace(o.Type)))
            {
                return "An end-of-life option needs a type";
            }
            if (RegulatoryCompliance.Any(c => string.IsNullOrWhiteSpace(c.ComplianceName)))
            {
                return "A regulatory compliance row needs a name";
            }
            if (QualityCertifications.Any(c => string.IsNullOrWhiteSpace(c.CertificationName)))
            {
                return "A quality certification row needs a name";
            }
            if (Suppliers.Any(s => string.IsNullOrWhiteSpace(s.Name)))
            {
                return "A supplier row needs a name";
            }

            return null;
        }

        /// <summary>
        /// Copies the form into the model, snapshots it, and writes. The snapshot is taken before
        /// the await, so edits typed during the write still differ from _committed and trigger
        /// another save.
        /// </summary>
        private async Task CommitAsync()
        {
            WriteEditorFields();
            string sent = Snapshot();
            JsonElement? wanted = CurrentFloorplan();
            // Addressed by the original key. The trimmed key in the model is only the fallback
            // when none was given.
            await WriteRecord(_originalDeviceType ?? Model.DeviceType!, BodyForWrite(wanted));
            // Reached only if the write did not throw. A failed write leaves both baselines alone,
            // so the record stays dirty.
            _committed = sent;
            _serverFloorplan = wanted;
        }

        /// <summary>
        /// Explicit save path for a new record. The same validation applies, but errors go to
        /// ErrorMessage and no request is sent.
        /// </summary>
        [RelayCommand]
        private async Task CreateAsync()
        {
            string? invalid = Validate();
            if (invalid is not null)
            {
                ErrorMessage = invalid;
                return;
            }

            IsSaving = true;
            ErrorMessage = null;

            try
            {
                WriteEditorFields();
                // Sends the whole model that WriteEditorFields has just filled.
                await ApiService.Instance.CreateProductTypeAsync(Model);
                if (_manager is not null)
                {
                    // Refreshes the list before leaving, so the new type is visible on return.
                    await _manager.RefreshAsync();
                }
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex)
            {
                // On failure the page stays open with the typed data intact.
                ErrorMessage = $"Create failed: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel() => NavigationService.Instance.GoBack();

        private void WatchSections()
        {
            foreach (var rows in new INotifyCollectionChanged[]
            {
                Materials, EnvironmentalImpacts, Documents, EndOfLifeOptions,
                RegulatoryCompliance, QualityCertifications, Suppliers,
            })
            {
                rows.CollectionChanged += OnSectionChanged;
            }
        }

        /// <summary>
        /// Moves the row handlers with the rows: removed rows are unhooked and added ones are
        /// hooked. A Clear reports no old items, which is why FillSection unhooks rows itself.
        /// </summary>
        private void OnSectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (DppRow row in e.OldItems?.OfType<DppRow>() ?? Enumerable.Empty<DppRow>())
            {
                row.PropertyChanged -= OnRowChanged;
            }

            foreach (DppRow row in e.NewItems?.OfType<DppRow>() ?? Enumerable.Empty<DppRow>())
            {
                row.PropertyChanged += OnRowChanged;
            }

            // Any add, remove or move counts as a section edit.
            SectionRevision++;
        }

        /// <summary>
        /// A change to any property of a row counts as a section edit.
        /// </summary>
        private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            SectionRevision++;
        }

        /// <summary>
        /// Replaces a section's rows. Clearing reports no old items, so the rows are unhooked here first.
        /// </summary>
        private void FillSection<TRow, TModel>(ObservableCollection<TRow> section, IEnumerable<TModel>? source, Func<TModel, TRow> toRow)
            where TRow : DppRow
        {
            // Unhooked before Clear, because the reset event lists no old items and would leave
            // handlers on discarded rows.
            foreach (TRow row in section)
            {
                row.PropertyChanged -= OnRowChanged;
            }
            section.Clear();
            foreach (TModel item in source ?? Enumerable.Empty<TModel>())
            {
                // Each add goes through OnSectionChanged, which hooks the row and bumps
                // SectionRevision. During load this happens under suspension.
                section.Add(toRow(item));
            }
        }

        /// <summary>
        /// Fills every null collection and nested passport object in place and leaves existing
        /// values untouched. Both field copies rely on this, since they dereference the parts
        /// without null checks.
        /// </summary>
        private static void EnsureGraph(ProductType m)
        {
            m.Certifications ??= new ObservableCollection<string>();
            m.DeviceScriptTriggers ??= new ObservableCollection<string>();
            m.DeviceScripts ??= new System.Collections.Generic.Dictionary<string, string>();
            m.ProductPassport ??= new ProductPassport();
            var p = m.ProductPassport;

            p.ProductIdentification ??= new DppProductIdentification();
            p.ProductIdentification.Manufacturer ??= new DppManufacturer();
            p.MaterialComposition ??= new DppMaterialComposition();
            p.MaterialComposition.MaterialList ??= new ObservableCollection<DppMaterial>();
            p.EnvironmentalImpact ??= new ObservableCollection<DppEnvironmentalImpact>();
            p.ProductLifespan ??= new DppProductLifespan();
            p.ProductLifespan.ExpectedLifespan ??= new DppMeasure();
            p.ProductLifespan.WarrantyInformation ??= new DppMeasure();
            p.ProductDocumentation ??= new ObservableCollection<DppDocument>();
            p.EndOfLifeOptions ??= new ObservableCollection<DppEndOfLifeOption>();
            p.SupplyChainInformation ??= new DppSupplyChain();
            p.SupplyChainInformation.SupplierDetails ??= new ObservableCollection<DppSupplier>();
            p.ComplianceAndCertifications ??= new DppCompliance();
            p.ComplianceAndCertifications.RegulatoryCompliance ??= new ObservableCollection<DppNamedItem>();
            p.ComplianceAndCertifications.QualityCertifications ??= new ObservableCollection<DppNamedItem>();
            p.DigitalMetadata ??= new DppDigitalMetadata();
        }

        [RelayCommand]
        private void AddMaterial() => Materials.Add(new DppMaterialRow());

        /// <summary>
        /// A null argument does nothing, like the other Remove commands.
        /// </summary>
        [RelayCommand]
        private void RemoveMaterial(DppMaterialRow? item) { if (item is not null) Materials.Remove(item); }

        [RelayCommand]
        private void AddEnvironmentalImpact() => EnvironmentalImpacts.Add(new DppEnvironmentalImpactRow());

        [RelayCommand]
        private void RemoveEnvironmentalImpact(DppEnvironmentalImpactRow? item) { if (item is not null) EnvironmentalImpacts.Remove(item); }

        /// <summary>
        /// New document rows default to language "en".
        /// </summary>
        [RelayCommand]
        private void AddDocument() => Documents.Add(new DppDocumentRow { Language = "en" });

        [RelayCommand]
        private void RemoveDocument(DppDocumentRow? item) { if (item is not null) Documents.Remove(item); }

        [RelayCommand]
        private void AddEndOfLifeOption() => EndOfLifeOptions.Add(new DppEndOfLifeOptionRow());

        [RelayCommand]
        private void RemoveEndOfLifeOption(DppEndOfLifeOptionRow? item) { if (item is not null) EndOfLifeOptions.Remove(item); }

        [RelayCommand]
        private void AddRegulatoryCompliance() => RegulatoryCompliance.Add(new DppNamedItemRow());

        [RelayCommand]
        private void RemoveRegulatoryCompliance(DppNamedItemRow? item) { if (item is not null) RegulatoryCompliance.Remove(item); }

        [RelayCommand]
        private void AddQualityCertification() => QualityCertifications.Add(new DppNamedItemRow());

        [RelayCommand]
        private void RemoveQualityCertification(DppNamedItemRow? item) { if (item is not null) QualityCertifications.Remove(item); }

        [RelayCommand]
        private void AddSupplier() => Suppliers.Add(new DppSupplierRow());

        [RelayCommand]
        private void RemoveSupplier(DppSupplierRow? item) { if (item is not null) Suppliers.Remove(item); }

        /// <summary>
        /// The field changes only after a successful upload. A missing key, a cancelled picker or a
        /// failure leaves the current URL in place.
        /// </summary>
        [RelayCommand]
        private async Task UploadImageAsync()
        {
            string? uploaded = await PickAndUploadAsync("Select product picture", new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.svg" });
            if (uploaded is not null)
            {
                ImageUrl = uploaded;
            }
        }

        /// <summary>
        /// A successful upload appends a "Brochure" document row, which bumps SectionRevision and
        /// so gets auto-saved like a typed row.
        /// </summary>
        [RelayCommand]
        private async Task UploadBrochureAsync()
        {
            (string? title, string? url) = await PickAndUploadWithNameAsync("Select brochure / manual", new[] { "*.pdf" });
            if (url is not null)
            {
                Documents.Add(new DppDocumentRow { Type = "Brochure", Title = title, Url = url, Language = "en" });
            }
        }

        /// <summary>
        /// Picks a file and uploads it for this device type, returning its url.
        /// </summary>
        private async Task<string?> PickAndUploadAsync(string title, string[] patterns)
        {
            // Drops the title and keeps only the URL, which is null on any early exit or failure.
            return (await PickAndUploadWithNameAsync(title, patterns)).url;
        }

        /// <summary>
        /// Picks a file and uploads it for this device type. The title is the file name without its
        /// extension, a friendlier title than the url.
        /// </summary>
        private async Task<(string? title, string? url)> PickAndUploadWithNameAsync(string title, string[] patterns)
        {
            // Uploads are filed under the key currently typed, so a key must be entered first.
            string? key = DeviceTypeKey?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorMessage = "Enter a Device Type key before uploading media.";
                return (null, null);
            }

            // No desktop main window or single view means no picker. The method then returns
            // without a message.
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return (null, null);
            }

            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Files") { Patterns = patterns } },
            });

            // A cancelled picker returns an empty list; that is treated as no file and sets no
            // error.
            if (files is null || files.Count == 0)
            {
                return (null, null);
            }

            IStorageFile file = files[0];
            try
            {
                // Set before the read, so the busy state covers both the copy and the upload.
                IsSaving = true;
                ErrorMessage = null;
                await using Stream stream = await file.OpenReadAsync();
                var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // Rewound after the copy, because CopyToAsync leaves the position at the end.
                ms.Position = 0;

                string url = await ApiService.Instance.UploadProductTypeMediaAsync(key, file.Name, ms, GuessContentType(file.Name));
                // The title is the file name without its extension, for example "Manual v2.pdf"
                // becomes "Manual v2".
                return (Path.GetFileNameWithoutExtension(file.Name), url);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Upload failed: {ex.Message}";
                return (null, null);
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Null becomes no lines. Each line is trimmed, which also removes a trailing '\r', and
        /// empty lines are skipped.
        /// </summary>
        private static IEnumerable<string> SplitLines(string? text) =>
            (text ?? "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);

        /// <summary>
        /// Only whitespace-only text becomes null. Other text is kept as typed, without trimming.
        /// </summary>
        private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Pairs with ParseJson: null and empty text map to each other.
        /// </summary>
        private static string ToJsonText(JsonNode? node) => node is null ? "" : node.ToJsonString(JsonWrite);

        /// <summary>
        /// Throws JsonException on invalid text. Callers run Validate first.
        /// </summary>
        private static JsonNode? ParseJson(string? text) =>
            string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);

        /// <summary>InvariantCulture so a catalog saved on one machine round-trips on another.</summary>
        private static string NumberText(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";

        /// <summary>Accepts both separators, and prefers the culture's own, so typed input is not refused for its decimal.</summary>
        private static double? ParseNumber(string? text)
        {
            // Blank or null text means no value, not zero.
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return null;
            }

            // The current culture is tried first, then the invariant one. Under a culture with a
            // comma decimal, "2,5" and "2.5" both give 2.5. Under an invariant-like culture, "2,5"
            // fails both, because Float does not allow thousands separators.
            return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    ? value
                    : null;
        }

        /// <summary>
        /// Matches on the lowercased extension, so ".PNG" works too. Anything unmatched is sent as
        /// application/octet-stream.
        /// </summary>
        private static string GuessContentType(string fileName)
        {
            string lower = fileName.ToLowerInvariant();
            if (lower.EndsWith(".png")) return "image/png";
            if (lower.EndsWith(".webp")) return "image/webp";
            if (lower.EndsWith(".svg")) return "image/svg+xml";
            if (lower.EndsWith(".pdf")) return "application/pdf";
            return lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") ? "image/jpeg" : "application/octet-stream";
        }

        /// <summary>
        /// Finds the picker through the desktop main window or the single view's top level. Any
        /// other lifetime gives null.
        /// </summary>
        private static IStorageProvider? GetStorageProvider()
        {
            IApplicationLifetime? lifetime = Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop) return desktop.MainWindow?.StorageProvider;
            if (lifetime is ISingleViewApplicationLifetime single && single.MainView is not null)
            {
                return TopLevel.GetTopLevel(single.MainView)?.StorageProvider;
            }
            return null;
        }

        /// <summary>
        /// Subscribes before the first refresh, so later changes to the watched properties keep the
        /// summary current.
        /// </summary>
        private void InitDesign()
        {
            PropertyChanged += OnDesignRelevantChanged;
            RefreshDesign();
        }

        /// <summary>
        /// CanOpenDesign and DesignHint are computed, so their changes and the command's CanExecute
        /// are raised here by hand when their inputs change.
        /// </summary>
        private void OnDesignRelevantChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IsEditable):
                case nameof(IsLoading):
                    OnPropertyChanged(nameof(CanOpenDesign));
                    OnPropertyChanged(nameof(DesignHint));
                    OpenDesignCommand.NotifyCanExecuteChanged();
                    break;
                // These inputs feed ProductDesignDescription.Of, so any change to them rebuilds
                // the summary.
                case nameof(Model):
                case nameof(Name):
                case nameof(Category):
                case nameof(DeviceTypeKey):
                case nameof(DesignRevision):
                    RefreshDesign();
                    break;
            }
        }

        /// <summary>
        /// Recomputes all four design outputs together from the current floorplan block and header
        /// fields.
        /// </summary>
        internal void RefreshDesign()
        {
            ProductDesignDescription design = ProductDesignDescription.Of(CurrentFloorplan(), DeviceTypeKey, Name, Category);
            DesignSummary = design.Summary;
            DesignThumbnail = design.Thumbnail;
            HasDesign = design.HasDesign;
            DesignRefused = design.IsRefused;
        }

        /// <summary>The record's floorplan block, or null when it has none.</summary>
        internal JsonElement? CurrentFloorplan()
        {
            // A floorplan key holding JSON null or an undefined element counts as no floorplan.
            if (Model.ExtraFields.TryGetValue("floorplan", out JsonElement block)
                && block.ValueKind != JsonValueKind.Undefined
                && block.ValueKind != JsonValueKind.Null)
            {
                return block;
            }
            return null;
        }

        /// <summary>
        /// CanExecute follows CanOpenDesign, which OnDesignRelevantChanged refreshes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOpenDesign))]
        private void OpenDesign()
        {
            // Checked again because the method can run even when the command reports it cannot.
            if (!CanOpenDesign)
            {
                return;
            }
            // Hands this editor to the designer page. OpenDesignPage decides how the page is
            // shown.
            OpenDesignPage(new ProductDesignViewModel(this, null));
        }

        /// <summary>
        /// Takes the designer's floorplan block into the record. A null or JSON-null block removes it.
        /// Returns false when the record may not be edited.
        /// </summary>
        internal bool ApplyDesign(JsonElement? block)
        {
            // Refuses on a record that may not be written, so the designer cannot stage changes
            // that would never save.
            if (!IsEditable)
            {
                return false;
            }

            // A missing block, JSON null and an undefined element all mean remove the floorplan.
            JsonElement? wanted = block is { } given && given.ValueKind != JsonValueKind.Null && given.ValueKind != JsonValueKind.Undefined
                ? given
                : null;
            // An unchanged block returns true without bumping DesignRevision, so no save is
            // triggered.
            if (FloorplanMergePatch.SameJson(CurrentFloorplan(), wanted))
            {
                return true;
            }

            // Cloned so the stored element stays valid after the caller's JSON document is
            // disposed.
            if (wanted is { } value) Model.ExtraFields["floorplan"] = value.Clone();
            else Model.ExtraFields.Remove("floorplan");
            // Wakes the coordinator and refreshes the summary. The snapshot's model part sees the
            // new block, so the record is dirty.
            DesignRevision++;
            return true;
        }

        /// TYPE\GROUP, for the designer's autocomplete. Every shelf the catalog knows, not only this
        /// record's: the record's own is appended when missing, which covers a shelf between saves.
        internal IReadOnlyList<string> GroupsInUse()
        {
            // Groups from the list when one is attached, otherwise none.
            var groups = new List<string>(_manager?.FloorplanGroupsInUse() ?? Array.Empty<string>());
            string? own = FloorplanDesign.GroupOf(CurrentFloorplan());
            // The record's own group is added only when missing, compared ordinally.
            if (own is not null && !groups.Contains(own, StringComparer.Ordinal))
            {
                groups.Add(own);
            }
            // Sorted case-insensitively for display, but duplicates that differ only in case are
            // kept.
            return groups.OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The body PUT writes. The full model, unless only the floorplan changed since the load.</summary>
        private ProductType BodyForWrite(JsonElement? wanted)
        {
            // The full model is sent when the record is new or the floorplan matches the server's
            // baseline.
            if (IsNew || FloorplanMergePatch.SameJson(_serverFloorplan, wanted))
            {
                return Model;
            }
            // Works on a copy, so the model's own extra fields keep the full wanted block.
            Dictionary<string, JsonElement> patched = new(Model.ExtraFields);
            // The block sent is whatever FloorplanMergePatch.Between derives from the server's
            // block and the wanted one. A null result drops the key from the body.
            JsonElement? block = FloorplanMergePatch.Between(_serverFloorplan, wanted);
            if (block is { } value) patched["floorplan"] = value;
            else patched.Remove("floorplan");
            // The body differs from Model only in its extra fields; Model itself is left
            // unchanged.
            return Model.WithExtraFields(patched);
        }
    }
}
