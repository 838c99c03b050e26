namespace App.Services;

/// <summary>
/// String keys for <see cref="PreferencesService"/> `Get`/`Set`/`Remove`.
/// Centralising them keeps related code consistent and provides a single
/// place to enumerate what the app stores in preferences.
/// </summary>
public static class PreferenceKeys
{
    public const string Language = "language";

    // The organization the user switched to, stored per user.
    public static string SelectedOrganization(string userId) => "selected_organization_id:" + userId;

    // The key used before the choice was stored per user.
    internal const string LegacySelectedOrganization = "selected_organization_id";
}
