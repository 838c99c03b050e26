using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using App.Navigation;
using App.Services;
using System.Collections.ObjectModel;

namespace App.ViewModels;

public partial class VisitorDocumentDetailViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }

    private readonly string _visitorId;
    private readonly VisitorDocumentItem _stub;

    private string? _committedFileName;
    private string? _committedMetadata;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private VisitorDocumentItem _document;

    // Common editable fields.
    [ObservableProperty]
    private string? _fileName;

    [ObservableProperty]
    private string? _documentType;

    private static readonly string[] DefaultDocumentTypes = new[]
        { "invoice", "receipt", "picture", "material", "general" };
    /// <summary>
    /// Each instance copies the default array into its own collection, so EnsureOption's additions
    /// never reach the shared static list or another form.
    /// </summary>
    public ObservableCollection<string> DocumentTypes { get; } =
        new(DefaultDocumentTypes);

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private string? _notes;

    // Invoice.
    [ObservableProperty]
    private string? _invoiceNumber;

    [ObservableProperty]
    private string? _invoiceDate;

    [ObservableProperty]
    private string? _dueDate;

    [ObservableProperty]
    private string? _vendorName;

    [ObservableProperty]
    private string? _vendorVatId;

    [ObservableProperty]
    private string? _currency;

    [ObservableProperty]
    private double? _netAmount;

    [ObservableProperty]
    private double? _taxAmount;

    [ObservableProperty]
    private double? _totalAmount;

    // Receipt.
    [ObservableProperty]
    private string? _receiptDate;

    [ObservableProperty]
    private string? _merchantName;

    [ObservableProperty]
    private string? _paymentMethod;

    private static readonly string[] DefaultCategories = new[]
        { "food", "transport", "lodging", "materials", "tools", "services", "other" };
    public ObservableCollection<string> Categories { get; } =
        new(DefaultCategories);

    [ObservableProperty]
    private string? _category;

    // Picture.
    private static readonly string[] DefaultPictureTypes = new[] { "before", "after" };
    public ObservableCollection<string> PictureTypes { get; } =
        new(DefaultPictureTypes);

    [ObservableProperty]
    private string? _pictureType;

    [ObservableProperty]
    private string? _takenAt;

    [ObservableProperty]
    private string? _subject;

    [ObservableProperty]
    private string? _location;

    [ObservableProperty]
    private string? _workCompleted;

    // Material.
    [ObservableProperty]
    private string? _materialName;

    [ObservableProperty]
    private double? _quantity;

    private static readonly string[] DefaultUnits = new[]
        { "pcs", "kg", "g", "m", "cm", "mm", "l", "ml", "box", "roll", "set", "other" };
    public ObservableCollection<string> Units { get; } =
        new(DefaultUnits);

    [ObservableProperty]
    private string? _unit;

    [ObservableProperty]
    private string? _supplierName;

    [ObservableProperty]
    private string? _partNumber;

    [ObservableProperty]
    private string? _serialNumber;

    [ObservableProperty]
    private double? _costAmount;

    /// <summary>
    /// The comparisons are ordinal, so a stored "Invoice" or a null type leaves every type-specific
    /// section hidden. The strings must match the entries in DefaultDocumentTypes; "general" has no
    /// section of its own.
    /// </summary>
    public bool IsInvoice => DocumentType == "invoice";
    public bool IsReceipt => DocumentType == "receipt";
    public bool IsPicture => DocumentType == "picture";
    public bool IsMaterial => DocumentType == "material";

    public VisitorDocumentDetailViewModel(string visitorId, VisitorDocumentItem stub)
    {
        _visitorId = visitorId;
        _stub = stub;
        Document = stub;

        // Populate before auto-save comes up, so the edit baseline is the stored metadata rather than
        // the empty defaults; the LoadAsync below re-populates from the full record.
        AutoSave = new AutoSaveCoordinator(this, "Visitors");
        TrackAutoSaveSurface();
        using (AutoSave.Suspend())
            PopulateFields(stub);

        // The route id and title come from the stub and stay as they are after LoadAsync replaces
        // Document.
        Route = new RouteInfo(
            $"visitorDocumentDetail:{stub.Id}",
            "personManager",
            PageType.EntityDetail,
            HeaderMode.InApp,
            stub.DisplayTitle);
    }

    /// <summary>
    /// The document's own endpoint saves both the filename and the metadata blob in one call, so both ride one
    /// debounced commit. Dirty when either drifts from the last save; the view's Save button calls
    /// CommitMetadataAsync directly.
    /// </summary>
    private void TrackAutoSaveSurface()
    {
        // These names are the FileName field plus one entry for each field BuildMetadata writes.
        AutoSave.Track(
            "the document details",
            AutoSaveTrigger.Debounced,
            [
                nameof(FileName),
                nameof(DocumentType),
                nameof(Description),
                nameof(Notes),
                nameof(InvoiceNumber),
                nameof(InvoiceDate),
                nameof(DueDate),
                nameof(VendorName),
                nameof(VendorVatId),
                nameof(Currency),
                nameof(NetAmount),
                nameof(TaxAmount),
                nameof(TotalAmount),
                nameof(ReceiptDate),
                nameof(MerchantName),
                nameof(PaymentMethod),
                nameof(Category),
                nameof(PictureType),
                nameof(TakenAt),
                nameof(Subject),
                nameof(Location),
                nameof(WorkCompleted),
                nameof(MaterialName),
                nameof(Quantity),
                nameof(Unit),
                nameof(SupplierName),
                nameof(PartNumber),
                nameof(SerialNumber),
                nameof(CostAmount),
            ],
            () => MetadataDirty,
            CommitMetadataAsync);
    }

    public async Task LoadAsync()
    {
        // A blank id returns before the try, so the finally never runs. No baseline is taken,
        // MetadataDirty stays false, and auto-save is never started.
        if (string.IsNullOrWhiteSpace(_stub.Id))
            return;

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var full = await ApiService.Instance.GetVisitorDocumentAsync(_visitorId, _stub.Id);
            if (full != null)
            {
                // The load below re-points Document and re-populates the fields: the same quiet window the constructor
                // opens, since this ran before the form became auto-save eligible.
                using (AutoSave.Suspend())
                {
                    Document = full;
                    PopulateFields(full);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load document: {ex.Message}";
        }
        finally
        {
            // This runs even when the fetch fails or returns null. The baseline is then whatever
            // the fields hold, which is the stub's values, so those are not mistaken for edits.
            IsLoading = false;
            // The populated baseline is not a pending edit, and no commit failed during the load.
            MarkCommitted();
            // Start comes after MarkCommitted so the first dirty check compares against the fresh
            // baseline.
            AutoSave.Start();
        }
    }

    /// <summary>The typed metadata blob as the document endpoint would store it. Property order is fixed by the type, so
    /// the same field values always serialize to the same string: the comparison below is value equality without having
    /// to reinflate the blob.</summary>
    private string SerializeMetadata() => JsonSerializer.Serialize(BuildMetadata());

    /// <summary>True once the form drifts from what was last saved: the filename, or any pinned column in the blob. Legacy
    /// keys the type has no field for survive in the blob and are not compared, because this form cannot show them.</summary>
    private bool MetadataDirty
    {
        get
        {
            // There is no baseline until the first MarkCommitted, and before that nothing counts
            // as a pending edit.
            if (_committedMetadata == null)
                return false;
            return !string.Equals(SerializeMetadata(), _committedMetadata, StringComparison.Ordinal)
                || !string.Equals(FileName ?? "", _committedFileName ?? "", StringComparison.Ordinal);
        }
    }

    private void MarkCommitted()
    {
        _committedFileName = FileName;
        _committedMetadata = SerializeMetadata();
    }

    /// <summary>Used both by the debounced auto-save commit (throws on failure so the coordinator can retry) and by
    /// the view's explicit Save button, which reports whatever exception this throws as a save error.</summary>
    private async Task CommitMetadataAsync()
    {
        // The commit uses the stub's id, not the id of the Document loaded later.
        var documentId = _stub.Id;
        if (string.IsNullOrEmpty(documentId))
            return;

        // The name and metadata are captured before the await. Edits typed while the request is in
        // flight then differ from the stored payload and stay dirty for the next commit.
        var name = FileName;
        var metadata = BuildMetadata();
        // This must serialize exactly as SerializeMetadata does, with the same default options.
        // Otherwise the ordinal comparison in MetadataDirty would never settle after a save.
        var payload = JsonSerializer.Serialize(metadata);
        var result = await ApiService.Instance.UpdateVisitorDocumentMetadataAsync(_visitorId, documentId, name, metadata);
        // The committed values are left untouched here, so the form stays dirty and the same edit
        // is offered again.
        if (result == null)
            throw new InvalidOperationException("the document endpoint returned nothing");

        _committedFileName = name;
        _committedMetadata = payload;
    }

    private void PopulateFields(VisitorDocumentItem doc)
    {
        FileName = doc.FileName;
        var metadata = doc.Metadata;
        // A document saved before the known-values sets existed can carry a type outside them; adding it keeps the ComboBox
        // showing that document's value instead of a blank box the visitor would read as erased data.
        EnsureOption(DocumentTypes, metadata?.DocumentType);
        EnsureOption(PictureTypes, metadata?.PictureType);
        EnsureOption(Categories, metadata?.Category);
        EnsureOption(Units, metadata?.Unit);
        DocumentType = metadata?.DocumentType;
        Description = metadata?.Description;
        Notes = metadata?.Notes;
        InvoiceNumber = metadata?.InvoiceNumber;
        InvoiceDate = metadata?.InvoiceDate;
        DueDate = metadata?.DueDate;
        VendorName = metadata?.VendorName;
        VendorVatId = metadata?.VendorVatId;
        Currency = metadata?.Currency;
        NetAmount = metadata?.NetAmount;
        TaxAmount = metadata?.TaxAmount;
        TotalAmount = metadata?.TotalAmount;
        ReceiptDate = metadata?.ReceiptDate;
        MerchantName = metadata?.MerchantName;
        PaymentMethod = metadata?.PaymentMethod;
        Category = metadata?.Category;
        PictureType = metadata?.PictureType;
        TakenAt = metadata?.TakenAt;
        Subject = metadata?.Subject;
        Location = metadata?.Location;
        WorkCompleted = metadata?.WorkCompleted;
        MaterialName = metadata?.MaterialName;
        Quantity = metadata?.Quantity;
        Unit = metadata?.Unit;
        SupplierName = metadata?.SupplierName;
        PartNumber = metadata?.PartNumber;
        SerialNumber = metadata?.SerialNumber;
        CostAmount = metadata?.CostAmount;
    }

    private VisitorDocumentMetadata BuildMetadata() => new()
    {
        DocumentType = DocumentType,
        Description = Description,
        Notes = Notes,
        InvoiceNumber = InvoiceNumber,
        InvoiceDate = InvoiceDate,
        DueDate = DueDate,
        VendorName = VendorName,
        VendorVatId = VendorVatId,
        Currency = Currency,
        NetAmount = NetAmount,
        TaxAmount = TaxAmount,
        TotalAmount = TotalAmount,
        ReceiptDate = ReceiptDate,
        MerchantName = MerchantName,
        PaymentMethod = PaymentMethod,
        Category = Category,
        PictureType = PictureType,
        TakenAt = TakenAt,
        Subject = Subject,
        Location = Location,
        WorkCompleted = WorkCompleted,
        MaterialName = MaterialName,
        Quantity = Quantity,
        Unit = Unit,
        SupplierName = SupplierName,
        PartNumber = PartNumber,
        SerialNumber = SerialNumber,
        CostAmount = CostAmount,
    };

    /// <summary>
    /// Blank or whitespace-only values are never added. Contains is case-sensitive, so "Kg" next to
    /// "kg" becomes a second entry. Added values go at the end and are never removed, so a reload
    /// keeps any earlier additions.
    /// </summary>
    private static void EnsureOption(ObservableCollection<string> options, string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored) || options.Contains(stored))
            return;
        options.Add(stored);
    }

    /// <summary>Selecting a kind moves the form between the shapes below it; reveal the new shape straight away instead
    /// of leaving it to the debounce.</summary>
    partial void OnDocumentTypeChanged(string? value)
    {
        OnPropertyChanged(nameof(IsInvoice));
        OnPropertyChanged(nameof(IsReceipt));
        OnPropertyChanged(nameof(IsPicture));
        OnPropertyChanged(nameof(IsMaterial));
    }
}
