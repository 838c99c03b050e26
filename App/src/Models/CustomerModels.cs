/*
 * Records for the Customer API: customers with their cards, contracts and rentable units, the
 * request bodies that create or change them, and the list envelopes the API answers with. All are
 * init-only records with camelCase JSON names, so changing one means making a new instance, for
 * example with a with expression, and record equality compares them property by property. Dates
 * stay as strings and money as decimal. The only derived values are the card type label and the
 * contract reference, both kept out of JSON by JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>A customer of the Customer API. Type is "person" or "company".</summary>
public record CustomerDto
{
    /// <summary>
    /// Defaults to "", so a customer whose JSON lacks an id still has a non-null Id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("customerNumber")]
    public string? CustomerNumber { get; init; }

    /// <summary>
    /// Nullable here, while CreateCustomerRequestDto requires a type string.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// Non-null with an empty default, unlike most fields; a missing status reads as "".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    /// <summary>
    /// Non-null with an empty default; the first and last names or the company name sit beside it
    /// as separate fields.
    /// </summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; } = "";

    [JsonPropertyName("firstName")]
    public string? FirstName { get; init; }

    [JsonPropertyName("lastName")]
    public string? LastName { get; init; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; init; }

    [JsonPropertyName("orgNumber")]
    public string? OrgNumber { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("externalRef")]
    public string? ExternalRef { get; init; }

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }

    /// <summary>
    /// Optional text kept beside Status.
    /// </summary>
    [JsonPropertyName("blockReason")]
    public string? BlockReason { get; init; }
}

/// <summary>An access card issued to a customer.</summary>
public record CardDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("customerId")]
    public string CustomerId { get; init; } = "";

    [JsonPropertyName("cardNumber")]
    public string? CardNumber { get; init; }

    /// <summary>accessCard, masterKey or temporary.</summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// Defaults to "" when absent, so comparing it needs no null check.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("issuedAt")]
    public string? IssuedAt { get; init; }

    /// <summary>
    /// Text as sent; not parsed here.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; init; }

    /// <summary>The card type as shown to the operator; an unknown type is shown as sent.</summary>
    [JsonIgnore]
    public string? CardType => Type switch
    {
        "accessCard" => "Access card",
        "masterKey" => "Master key",
        "temporary" => "Temporary",
        _ => Type,
    };
}

/// <summary>A rental contract of a customer.</summary>
public record ContractDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("customerId")]
    public string CustomerId { get; init; } = "";

    /// <summary>
    /// DisplayContractRef falls back to Id when this is null, empty or whitespace; a contract
    /// number of "  " therefore shows the id.
    /// </summary>
    [JsonPropertyName("contractNumber")]
    public string? ContractNumber { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("startDate")]
    public string? StartDate { get; init; }

    [JsonPropertyName("endDate")]
    public string? EndDate { get; init; }

    [JsonPropertyName("rackDeviceId")]
    public string? RackDeviceId { get; init; }

    /// <summary>
    /// Stays null when the JSON has no containerDeviceIds, which is distinct from an empty list, so
    /// readers check for null before enumerating.
    /// </summary>
    [JsonPropertyName("containerDeviceIds")]
    public List<string>? ContainerDeviceIds { get; init; }

    /// <summary>The contract number, or the id when the contract has none.</summary>
    [JsonIgnore]
    public string DisplayContractRef => string.IsNullOrWhiteSpace(ContractNumber) ? Id : ContractNumber!;
}

/// <summary>A rentable container unit.</summary>
public record UnitDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("unitNumber")]
    public string? UnitNumber { get; init; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; init; }

    [JsonPropertyName("rackDeviceId")]
    public string? RackDeviceId { get; init; }

    /// <summary>available or rented.</summary>
    [JsonPropertyName("rentalStatus")]
    public string? RentalStatus { get; init; }
}

/// <summary>
/// Period and Currency are plain strings; Amount and DepositAmount are decimal, so a value such as
/// 199.90 keeps its exact cents.
/// </summary>
public record BillingDto
{
    [JsonPropertyName("period")]
    public string Period { get; init; } = "";

    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    [JsonPropertyName("currency")]
    public string Currency { get; init; } = "";

    [JsonPropertyName("depositAmount")]
    public decimal DepositAmount { get; init; }
}

/// <summary>
/// Type and DisplayName default to "", so when unset they are written as empty strings rather than
/// left out.
/// </summary>
public record CreateCustomerRequestDto
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; } = "";

    [JsonPropertyName("firstName")]
    public string? FirstName { get; init; }

    [JsonPropertyName("lastName")]
    public string? LastName { get; init; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; init; }

    [JsonPropertyName("orgNumber")]
    public string? OrgNumber { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("externalRef")]
    public string? ExternalRef { get; init; }

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }
}

/// <summary>The editable fields of a customer; compared by value to find unsaved edits.</summary>
public record UpdateCustomerRequestDto
{
    /// <summary>
    /// This record has no Type, unlike CreateCustomerRequestDto. Equality compares all ten
    /// properties ordinally, so "Ann" and "ann" differ, and so do null and "".
    /// </summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; } = "";

    [JsonPropertyName("firstName")]
    public string? FirstName { get; init; }

    [JsonPropertyName("lastName")]
    public string? LastName { get; init; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; init; }

    [JsonPropertyName("orgNumber")]
    public string? OrgNumber { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("phone")]
    public string? Phone { get; init; }

    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("externalRef")]
    public string? ExternalRef { get; init; }

    [JsonPropertyName("notes")]
    public string? Notes { get; init; }
}

public record IssueCardRequestDto
{
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("cardNumber")]
    public string? CardNumber { get; init; }

    [JsonPropertyName("uid")]
    public string? Uid { get; init; }

    [JsonPropertyName("holderName")]
    public string? HolderName { get; init; }

    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; init; }
}

/// <summary>
/// StartDate is a non-null string, so it is always written, as "" if unset; EndDate may be null.
/// AutoRenew and NoticePeriodDays default to false and 0 when not given.
/// </summary>
public record CreateContractRequestDto
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("contractNumber")]
    public string? ContractNumber { get; init; }

    [JsonPropertyName("rackDeviceId")]
    public string? RackDeviceId { get; init; }

    [JsonPropertyName("startDate")]
    public string StartDate { get; init; } = "";

    [JsonPropertyName("endDate")]
    public string? EndDate { get; init; }

    [JsonPropertyName("autoRenew")]
    public bool AutoRenew { get; init; }

    [JsonPropertyName("noticePeriodDays")]
    public int NoticePeriodDays { get; init; }

    /// <summary>
    /// May be null, in which case the contract is sent without billing details.
    /// </summary>
    [JsonPropertyName("billing")]
    public BillingDto? Billing { get; init; }
}

/// <summary>
/// Items stays null when the reply has no items property, which differs from an empty list given as
/// "items": [].
/// </summary>
public record CustomerListResponse
{
    [JsonPropertyName("items")]
    public List<CustomerDto>? Items { get; init; }
}

/// <summary>
/// Same envelope as CustomerListResponse, with the same null rule.
/// </summary>
public record CardListResponse
{
    [JsonPropertyName("items")]
    public List<CardDto>? Items { get; init; }
}

/// <summary>
/// Same envelope shape; a null Items means the property was absent.
/// </summary>
public record ContractListResponse
{
    [JsonPropertyName("items")]
    public List<ContractDto>? Items { get; init; }
}

/// <summary>
/// Same envelope shape as the other list responses.
/// </summary>
public record UnitListResponse
{
    [JsonPropertyName("items")]
    public List<UnitDto>? Items { get; init; }
}
