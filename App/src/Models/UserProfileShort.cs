/*
 * Immutable short user profile whose computed properties turn the nullable name, picture, location
 * and membership fields into display strings and flags.
 */
using System;

namespace App.Models
{
    public record UserProfileShort(
        string UserId,
        string OrganizationId,
        string? FullName,
        string? FirstName,
        string? LastName,
        string? UserName,
        string? Department,
        string? Email,
        string? PersonalPhoneNumber,
        string? CompanyPhoneNumber,
        string? ProfilePictureUrl,
        bool? IsActive,
        string? WorkStatus,
        string? CurrentStoreName = null,
        string? CurrentZoneName = null,
        string? CurrentScopeOrganizationId = null,
        string? MembershipStatus = null,
        string? MembershipRole = null
    )
    {
        /// <summary>
        /// Uses only the first character of FullName, so "ada lovelace" gives "A"; null or empty
        /// gives "?".
        /// </summary>
        public string Initials
            => !string.IsNullOrEmpty(FullName) ? FullName.Substring(0, 1).ToUpper() : "?";

        /// <summary>
        /// Only a null FullName falls back; FirstName "Ada" with null LastName gives "Ada" after
        /// trimming.
        /// </summary>
        public string DisplayName => FullName ?? $"{FirstName} {LastName}".Trim();

        public bool HasProfilePicture => !string.IsNullOrWhiteSpace(ProfilePictureUrl);

        /// <summary>
        /// Store "Main" with zone "Dock" gives "Main · Dock", a blank zone gives "Main", and a
        /// blank store gives "" whatever the zone.
        /// </summary>
        public string CurrentLocation =>
            string.IsNullOrWhiteSpace(CurrentStoreName)
            ? ""
            : string.IsNullOrWhiteSpace(CurrentZoneName)
                ? CurrentStoreName!
                : $"{CurrentStoreName} · {CurrentZoneName}";

        public bool HasCurrentLocation => !string.IsNullOrWhiteSpace(CurrentStoreName);
        /// <summary>
        /// Matches "pending" in any letter case; a null status never matches.
        /// </summary>
        public bool IsPendingMember => string.Equals(MembershipStatus, "pending", StringComparison.OrdinalIgnoreCase);

        public bool HasMembershipRole => !string.IsNullOrWhiteSpace(MembershipRole);
    }
}
