using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// The whole profile document of a user, as read and written by the organization API. The
/// forms edit it in place and send it back whole.
/// </summary>
public class UserProfileDetail
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string OrganizationId { get; set; } = "";

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("workStatus")]
    public string? WorkStatus { get; set; }

    [JsonPropertyName("profilePictureUrl")]
    public string? ProfilePictureUrl { get; set; }

    [JsonPropertyName("personalInformation")]
    public UserPersonalInformation? PersonalInformation { get; set; }

    [JsonPropertyName("jobInformation")]
    public UserJobInformation? JobInformation { get; set; }

    [JsonPropertyName("userMainAddress")]
    public UserProfileAddress? UserMainAddress { get; set; }

    /// <summary>Every organization the user belongs to or is invited to.</summary>
    [JsonPropertyName("organizations")]
    public List<UserOrganizationMembership>? Organizations { get; set; }

    /// <summary>The organization the current store and zone below belong to.</summary>
    [JsonPropertyName("currentScopeOrganizationId")]
    public string? CurrentScopeOrganizationId { get; set; }

    [JsonPropertyName("currentStoreId")]
    public string? CurrentStoreId { get; set; }

    [JsonPropertyName("currentStoreName")]
    public string? CurrentStoreName { get; set; }

    [JsonPropertyName("currentZoneId")]
    public string? CurrentZoneId { get; set; }

    [JsonPropertyName("currentZoneName")]
    public string? CurrentZoneName { get; set; }

    [JsonPropertyName("currentScopeUpdatedAt")]
    public DateTimeOffset? CurrentScopeUpdatedAt { get; set; }
}

public class UserPersonalInformation
{
    [JsonPropertyName("firstName")]
    public string? FirstName { get; set; }

    [JsonPropertyName("lastName")]
    public string? LastName { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("phoneNumber")]
    public string? PhoneNumber { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;

    /// <summary>The UI language as an ISO tag, e.g. "nb" or "en".</summary>
    [JsonPropertyName("languageIso")]
    public string? LanguageIso { get; set; }
}

public class UserProfileAddress
{
    [JsonPropertyName("countryIso")]
    public string? CountryIso { get; set; }

    [JsonPropertyName("city")]
    public string? City { get; set; }

    [JsonPropertyName("province")]
    public string? Province { get; set; }

    [JsonPropertyName("postCode")]
    public string? PostCode { get; set; }

    [JsonPropertyName("addressLine1")]
    public string? AddressLine1 { get; set; }

    [JsonPropertyName("addressLine2")]
    public string? AddressLine2 { get; set; }

    [JsonPropertyName("addressLine3")]
    public string? AddressLine3 { get; set; }
}

public class UserJobInformation
{
    [JsonPropertyName("companyPhone")]
    public string? CompanyPhone { get; set; }

    [JsonPropertyName("companyDepartment")]
    public string? CompanyDepartment { get; set; }

    [JsonPropertyName("officeLocation")]
    public string? OfficeLocation { get; set; }
}

/// <summary>A user's membership of one organization; not Accepted while it is an open invitation.</summary>
public class UserOrganizationMembership
{
    [JsonPropertyName("organizationId")]
    public string OrganizationId { get; set; } = "";

    [JsonPropertyName("organizationName")]
    public string? OrganizationName { get; set; }

    [JsonPropertyName("accepted")]
    public bool Accepted { get; set; }

    [JsonPropertyName("joinedAt")]
    public DateTime? JoinedAt { get; set; }
}
