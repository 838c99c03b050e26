/*
 * Maps the Visitor API's snake_case JSON onto one mutable visitor record and init-only records for
 * lists, counts, attached documents, policies and branding. Properties marked JsonIgnore are
 * worked out from the stored fields on each read, so they are never sent and never read back. The
 * visitor's status helpers all compare the raw Status text without regard to case. The document
 * record turns its optional metadata into a title, a type label and a local upload date for
 * display.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A visitor record of the Visitor API. Status is pre_registered, checked_in or checked_out.
/// Mutable, because the detail and check-in pages patch the record they were opened with.
/// </summary>
public class VisitorProfile
{
    /// <summary>
    /// The record's key; defaults to "" rather than null when the JSON has no id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("tenant_id")]
    public string? TenantId { get; set; }

    [JsonPropertyName("organization_id")]
    public string? OrganizationId { get; set; }

    /// <summary>Filled in on the client from the organization list; never sent.</summary>
    [JsonIgnore]
    public string? OrganizationName { get; set; }

    [JsonPropertyName("store_id")]
    public string? StoreId { get; set; }

    [JsonPropertyName("zone_id")]
    public string? ZoneId { get; set; }

    [JsonPropertyName("zone_name")]
    public string? ZoneName { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    /// <summary>
    /// A single full-name field beside the split first and last names; Initials reads only the
    /// split ones.
    /// </summary>
    [JsonPropertyName("visitor_name")]
    public string? VisitorName { get; set; }

    [JsonPropertyName("visitor_first_name")]
    public string? VisitorFirstName { get; set; }

    [JsonPropertyName("visitor_last_name")]
    public string? VisitorLastName { get; set; }

    [JsonPropertyName("visitor_phone")]
    public string? VisitorPhone { get; set; }

    [JsonPropertyName("visitor_upn")]
    public string? VisitorUpn { get; set; }

    [JsonPropertyName("visitor_company")]
    public string? VisitorCompany { get; set; }

    [JsonPropertyName("host_name")]
    public string? HostName { get; set; }

    [JsonPropertyName("host_first_name")]
    public string? HostFirstName { get; set; }

    [JsonPropertyName("host_last_name")]
    public string? HostLastName { get; set; }

    [JsonPropertyName("host_phone")]
    public string? HostPhone { get; set; }

    [JsonPropertyName("host_upn")]
    public string? HostUpn { get; set; }

    /// <summary>"yyyy-MM-dd"; empty when never set.</summary>
    [JsonPropertyName("visit_date")]
    public string? VisitDate { get; set; }

    [JsonPropertyName("purpose")]
    public string? Purpose { get; set; }

    /// <summary>
    /// Read by DisplayStatus and the three Is… properties below, which match it ignoring case, so
    /// "Checked_In" counts as checked in.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("check_in_code")]
    public string? CheckInCode { get; set; }

    /// <summary>
    /// Kept as text; HasPhoto treats null, empty or blank as no photo.
    /// </summary>
    [JsonPropertyName("photo_base64")]
    public string? PhotoBase64 { get; set; }

    [JsonPropertyName("id_card_number")]
    public string? IdCardNumber { get; set; }

    [JsonPropertyName("nda_accepted")]
    public bool NdaAccepted { get; set; }

    /// <summary>
    /// Kept as the server's text and not parsed here.
    /// </summary>
    [JsonPropertyName("nda_accepted_at")]
    public string? NdaAcceptedAt { get; set; }

    /// <summary>
    /// Null when the JSON has no events array, not an empty list.
    /// </summary>
    [JsonPropertyName("events")]
    public List<VisitorEvent>? Events { get; set; }

    [JsonPropertyName("documents")]
    public List<VisitorDocumentItem>? Documents { get; set; }

    [JsonIgnore]
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoBase64);

    /// <summary>First letters of first and last name, upper case; "?" with neither.</summary>
    [JsonIgnore]
    public string Initials
    {
        // Each name adds at most one letter, so the result has zero, one or two characters before
        // the fallback.
        get
        {
            // Example: first "ada", last " lovelace " gives "al"; only a first name "bo" gives
            // "b".
            var initials = $"{Initial(VisitorFirstName)}{Initial(VisitorLastName)}";
            // "al" becomes "AL"; with both names blank the empty string becomes "?".
            return initials.Length > 0 ? initials.ToUpperInvariant() : "?";
        }
    }

    /// <summary>The status as shown, e.g. "checked-in"; a missing status reads as pre-registered.</summary>
    [JsonIgnore]
    public string DisplayStatus => string.IsNullOrWhiteSpace(Status) ? "pre-registered" : Status!.Replace('_', '-');

    /// <summary>
    /// False when Status is null, since a null never equals "checked_in".
    /// </summary>
    [JsonIgnore]
    public bool IsCheckedIn => IsStatus("checked_in");

    /// <summary>
    /// Like IsCheckedIn, false for a missing status, which IsPreRegistered claims instead.
    /// </summary>
    [JsonIgnore]
    public bool IsCheckedOut => IsStatus("checked_out");

    /// <summary>A record without a status has not arrived yet, so it counts as pre-registered.</summary>
    [JsonIgnore]
    public bool IsPreRegistered => string.IsNullOrWhiteSpace(Status) || IsStatus("pre_registered");

    /// <summary>
    /// OrdinalIgnoreCase compares character by character with no culture rules.
    /// </summary>
    private bool IsStatus(string status) => string.Equals(Status, status, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims before taking the first character, so " bo" gives "b" and not a space; a non-blank
    /// name keeps at least one character after trimming, so [..1] is always in range.
    /// </summary>
    private static string Initial(string? name) => string.IsNullOrWhiteSpace(name) ? "" : name.Trim()[..1];
}

/// <summary>
/// Visitors is null when the response has no "visitors" key.
/// </summary>
public record VisitorListResponse
{
    [JsonPropertyName("visitors")]
    public List<VisitorProfile>? Visitors { get; init; }
}

/// <summary>
/// Each count is 0 when its key is absent; Total is taken as sent and not added up from the other
/// three.
/// </summary>
public record VisitorStatistics
{
    [JsonPropertyName("total")]
    public int Total { get; init; }

    [JsonPropertyName("pre_registered")]
    public int PreRegistered { get; init; }

    [JsonPropertyName("checked_in")]
    public int CheckedIn { get; init; }

    [JsonPropertyName("checked_out")]
    public int CheckedOut { get; init; }
}

/// <summary>A document attached to a visitor (an invoice, receipt, picture …).</summary>
public record VisitorDocumentItem
{
    /// <summary>
    /// Defaults to "" when the JSON has no id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("file_name")]
    public string? FileName { get; init; }

    [JsonPropertyName("content_type")]
    public string? ContentType { get; init; }

    /// <summary>
    /// UploadedOnDisplay parses this with the invariant culture; a time without an offset is taken
    /// as UTC, then shown as a local short date in the current culture.
    /// </summary>
    [JsonPropertyName("uploaded_at")]
    public string? UploadedAt { get; init; }

    /// <summary>
    /// With no metadata, DisplayTitle falls back to the file name and DisplayType reads "document"
    /// in lower case; "invoice" there becomes "Invoice".
    /// </summary>
    [JsonPropertyName("metadata")]
    public VisitorDocumentMetadata? Metadata { get; init; }

    /// <summary>The description, else the file name, else "Document".</summary>
    [JsonIgnore]
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(Metadata?.Description) ? Metadata!.Description!
        : !string.IsNullOrWhiteSpace(FileName) ? FileName!
        : "Document";

    /// <summary>The document type with a capital first letter, e.g. "Invoice".</summary>
    [JsonIgnore]
    public string DisplayType =>
        string.IsNullOrWhiteSpace(Metadata?.DocumentType) ? "document"
        : char.ToUpperInvariant(Metadata!.DocumentType![0]) + Metadata.DocumentType[1..];

    /// <summary>The upload date in local time, or "" when it is missing or unreadable.</summary>
    [JsonIgnore]
    public string UploadedOnDisplay =>
        DateTimeOffset.TryParse(UploadedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
            : "";
}

/// <summary>What was read off a visitor document; which fields apply depends on DocumentType.</summary>
public record VisitorDocumentMetadata
{
    /// <summary>
    /// Decides which of the field groups below carry values; DisplayType capitalises its first
    /// letter for display.
    /// </summary>
    [JsonPropertyName("document_type")] public string? DocumentType { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("notes")] public string? Notes { get; init; }

    /// <summary>
    /// The invoice fields run from here to total_amount.
    /// </summary>
    [JsonPropertyName("invoice_number")] public string? InvoiceNumber { get; init; }
    [JsonPropertyName("invoice_date")] public string? InvoiceDate { get; init; }
    [JsonPropertyName("due_date")] public string? DueDate { get; init; }
    [JsonPropertyName("vendor_name")] public string? VendorName { get; init; }
    [JsonPropertyName("vendor_vat_id")] public string? VendorVatId { get; init; }
    [JsonPropertyName("currency")] public string? Currency { get; init; }
    /// <summary>
    /// Amounts are nullable, so a missing amount stays null rather than reading as 0.
    /// </summary>
    [JsonPropertyName("net_amount")] public double? NetAmount { get; init; }
    [JsonPropertyName("tax_amount")] public double? TaxAmount { get; init; }
    [JsonPropertyName("total_amount")] public double? TotalAmount { get; init; }

    /// <summary>
    /// The receipt fields run from here to category.
    /// </summary>
    [JsonPropertyName("receipt_date")] public string? ReceiptDate { get; init; }
    [JsonPropertyName("merchant_name")] public string? MerchantName { get; init; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; init; }
    [JsonPropertyName("category")] public string? Category { get; init; }

    /// <summary>
    /// The picture fields run from here to work_completed.
    /// </summary>
    [JsonPropertyName("picture_type")] public string? PictureType { get; init; }
    [JsonPropertyName("taken_at")] public string? TakenAt { get; init; }
    [JsonPropertyName("subject")] public string? Subject { get; init; }
    [JsonPropertyName("location")] public string? Location { get; init; }
    [JsonPropertyName("work_completed")] public string? WorkCompleted { get; init; }

    /// <summary>
    /// The material fields run to the end of the record.
    /// </summary>
    [JsonPropertyName("material_name")] public string? MaterialName { get; init; }
    [JsonPropertyName("quantity")] public double? Quantity { get; init; }
    [JsonPropertyName("unit")] public string? Unit { get; init; }
    [JsonPropertyName("supplier_name")] public string? SupplierName { get; init; }
    [JsonPropertyName("part_number")] public string? PartNumber { get; init; }
    [JsonPropertyName("serial_number")] public string? SerialNumber { get; init; }
    [JsonPropertyName("cost_amount")] public double? CostAmount { get; init; }
}

/// <summary>The visitor policy text a kiosk shows before check-in.</summary>
public record VisitationPolicy
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>
    /// Defaults to "", so a policy without text reads as empty and not null.
    /// </summary>
    [JsonPropertyName("policy_markdown")]
    public string PolicyMarkdown { get; init; } = "";

    /// <summary>
    /// Kept as text, like the other timestamps here.
    /// </summary>
    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = "";

    /// <summary>
    /// Nullable, unlike CreatedAt, which defaults to "".
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }
}

/// <summary>
/// Policies is null when the response has no "policies" key.
/// </summary>
public record VisitationPolicyListResponse
{
    [JsonPropertyName("policies")]
    public List<VisitationPolicy>? Policies { get; init; }
}

/// <summary>
/// Both fields are passed on as the server sent them; none of the code here reads them.
/// </summary>
public record VisitationSaveResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

/// <summary>The tenant's saved visitation branding: logo and style sheet.</summary>
public record VisitationBranding
{
    [JsonPropertyName("tenant_id")]
    public string? TenantId { get; init; }

    /// <summary>
    /// The logo as base64 text, not decoded here.
    /// </summary>
    [JsonPropertyName("logo_base64")]
    public string? LogoBase64 { get; init; }

    /// <summary>
    /// The style sheet as raw text.
    /// </summary>
    [JsonPropertyName("css")]
    public string? Css { get; init; }
}
