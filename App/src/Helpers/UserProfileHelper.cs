using App.Models;
using App.Services;

namespace App.Helpers;

public static class UserProfileHelper
{
    /// <summary>
    /// The organization's members, with the signed-in user first when the list lacks them
    /// (a fresh account may not be listed yet), so pickers can always offer "me".
    /// </summary>
    public static async Task<List<UserProfileShort>> GetUserProfilesWithSelfAsync(bool includeInactive = false)
    {
        var profiles = await ApiService.Instance.GetUserProfilesAsync(includeInactive);
        var me = AuthService.Instance.CurrentUser;
        if (me != null && !string.IsNullOrEmpty(me.UserId)
            && !profiles.Any(p => string.Equals(p.UserId, me.UserId, StringComparison.OrdinalIgnoreCase)))
        {
            profiles.Insert(0, new UserProfileShort(
                me.UserId, me.OrganizationId, me.FriendlyName, me.FirstName, me.LastName,
                UserName: null, Department: null, me.Email, PersonalPhoneNumber: null,
                CompanyPhoneNumber: null, ProfilePictureUrl: null, IsActive: true, WorkStatus: null));
        }
        return profiles;
    }
}
