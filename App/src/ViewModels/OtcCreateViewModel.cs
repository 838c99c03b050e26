/*
 * View model for a form that issues a one-time access code. LoadAsync fills the access point list
 * and the active lock user list from ApiService, and picking a lock user copies that user's
 * contact details into the issued-to fields. GenerateOtcAsync checks the selection, sends the
 * start time as a local ISO string with a UTC offset, and shows the returned code and validity
 * window. It then saves a code record and an access log entry through the same service. Failures
 * are reported through ErrorMessage rather than thrown, and IsGenerating is set while a request is
 * running.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

public partial class OtcCreateViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; } = new RouteInfo(
        routeKey: "otcCreate",
        parentRouteKey: "accessControl",
        pageType: PageType.EntityDetail,
        headerMode: HeaderMode.InApp,
        title: "Generate One-Time Code");

    public ObservableCollection<AccessPointRecord> AccessPoints { get; } = new();
    public ObservableCollection<LockUserRecord> LockUsers { get; } = new();
    /// <summary>
    /// The default duration below indexes DurationOption.All[0], so that list must not be empty.
    /// </summary>
    public ObservableCollection<DurationOption> DurationOptions { get; } = new(DurationOption.All);

    // Observable Properties
    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isGenerating;

    [ObservableProperty]
    private AccessPointRecord? _selectedAccessPoint;

    [ObservableProperty]
    private LockUserRecord? _selectedLockUser;

    [ObservableProperty]
    private DurationOption _otcDuration = DurationOption.All[0];

    [ObservableProperty]
    private string _otcIssuedTo = "";

    [ObservableProperty]
    private string _otcEmail = "";

    [ObservableProperty]
    private string _otcPhone = "";

    [ObservableProperty]
    private string _otcPurpose = "";

    [ObservableProperty]
    private int _otcUsageLimit = 1;

    [ObservableProperty]
    private string? _otcValidFrom;

    /// <summary>
    /// The date and the time of day are picked separately and combined in GenerateOtcAsync. Only
    /// the calendar date of this value is used, not its time or offset.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset _otcValidFromDate = DateTimeOffset.Now;

    [ObservableProperty]
    private TimeSpan _otcValidFromTime = DateTime.Now.TimeOfDay;

    [ObservableProperty]
    private bool _hasGeneratedCode;

    [ObservableProperty]
    private string _generatedCode = "";

    [ObservableProperty]
    private string _generatedValidFrom = "";

    [ObservableProperty]
    private string _generatedValidUntil = "";

    /// <summary>
    /// This is true whenever at least one active lock user is loaded. GenerateOtcAsync uses it to
    /// decide whether a lock user with an ID and PIN must be chosen.
    /// </summary>
    [ObservableProperty]
    private bool _requiresLockUser;

    /// <summary>
    /// The result depends only on how many lock users are loaded, not on the access point chosen.
    /// </summary>
    partial void OnSelectedAccessPointChanged(AccessPointRecord? value)
    {
        // Check if any lock users are available
        RequiresLockUser = LockUsers.Count > 0;
    }

    partial void OnSelectedLockUserChanged(LockUserRecord? value)
    {
        // Clearing the selection leaves the details copied earlier in place.
        if (value == null) return;
        OtcIssuedTo = value.Name;
        OtcEmail = value.Email ?? "";
        OtcPhone = value.Mobile ?? "";
    }

    public async Task LoadAsync()
    {
        try
        {
            // Each list is cleared before it is refilled, so calling this again does not add
            // duplicates.
            var points = await ApiService.Instance.GetAccessPointsAsync();
            AccessPoints.Clear();
            foreach (var p in points.OrderBy(p => p.Name))
                AccessPoints.Add(p);

            var users = await ApiService.Instance.GetLockUsersAsync();
            LockUsers.Clear();
            // Inactive lock users are never offered, so a lock user can be preselected only when
            // exactly one active user exists.
            foreach (var u in users.Where(u => u.IsActive).OrderBy(u => u.Name))
                LockUsers.Add(u);

            // Auto-select if only one lock user
            if (LockUsers.Count == 1)
                SelectedLockUser = LockUsers[0];

            // Set RequiresLockUser based on available lock users
            RequiresLockUser = LockUsers.Count > 0;
        }
        catch (Exception ex)
        {
            // If the lock user request fails, AccessPoints has already been refreshed while
            // LockUsers keeps its earlier contents.
            ErrorMessage = $"Failed to load form data: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task GenerateOtcAsync()
    {
        // The checks run in order and stop at the first failure. That happens before IsGenerating
        // is set, so no request is sent.
        if (SelectedAccessPoint == null) { ErrorMessage = "Please select an access point."; return; }
        if (string.IsNullOrWhiteSpace(SelectedAccessPoint.DeviceId)) { ErrorMessage = "Selected access point has no device ID."; return; }
        if (string.IsNullOrWhiteSpace(SelectedAccessPoint.StoreId)) { ErrorMessage = "Selected access point has no store ID."; return; }
        if (RequiresLockUser && SelectedLockUser == null) { ErrorMessage = "Please select a lock user. A lock user with User ID and PIN is required for this access point."; return; }
        if (RequiresLockUser && SelectedLockUser != null && (string.IsNullOrWhiteSpace(SelectedLockUser.UserId) || string.IsNullOrWhiteSpace(SelectedLockUser.Pin)))
        { ErrorMessage = "Selected lock user is missing User ID or PIN. Please select a different lock user."; return; }

        IsGenerating = true;
        ErrorMessage = null;

        try
        {
            // Combine date + time as local DateTime, then compute its actual UTC offset.
            var localValidFrom = new DateTime(
                OtcValidFromDate.Date.Year,
                OtcValidFromDate.Date.Month,
                OtcValidFromDate.Date.Day) + OtcValidFromTime;

            // The offset is taken for the chosen local date, so daylight-saving changes are
            // respected. For example, 10:30 in a zone at UTC+2 on that date formats as
            // "...T10:30:00+02:00".
            var utcOffset = TimeZoneInfo.Local.GetUtcOffset(localValidFrom);
            var localWithOffset = new DateTimeOffset(localValidFrom, utcOffset);
            var localIsoString = localWithOffset.ToString("yyyy-MM-ddTHH:mm:sszzz");

            var response = await ApiService.Instance.GenerateOtcAsync(
                SelectedAccessPoint.StoreId!,
                SelectedAccessPoint.DeviceId!,
                OtcDuration.Value,
                SelectedLockUser?.UserId,
                SelectedLockUser?.Pin,
                localIsoString);

            // Use API returned times
            var finalValidFrom = response.ValidFrom ?? DateTime.UtcNow.ToString("o");
            // If the API returns no start time, the current UTC time in round-trip format is used
            // instead.
            var finalValidUntil = response.ValidUntil;

            // If API didn't return validUntil, calculate it from validFrom and duration
            if (string.IsNullOrEmpty(finalValidUntil) && DateTime.TryParse(finalValidFrom, null, System.Globalization.DateTimeStyles.RoundtripKind, out var fromTime))
            {
                // Any duration value other than "OneHour" is treated as 15 minutes. For example, a
                // start of 09:00Z with OneHour gives 10:00Z. If the start time cannot be parsed,
                // the end time stays null, is shown as "" and is saved as null.
                var durationMinutes = OtcDuration.Value == "OneHour" ? 60 : 15;
                finalValidUntil = fromTime.AddMinutes(durationMinutes).ToString("o");
            }

            // The code is shown before either save runs. If a save fails, the code stays visible
            // and ErrorMessage is set as well.
            GeneratedCode = response.Code;
            GeneratedValidFrom = finalValidFrom;
            GeneratedValidUntil = finalValidUntil ?? "";
            HasGeneratedCode = true;

            // Save to local records
            var otcRecord = new OneTimeCodeRecord
            {
                Id = $"otc-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                OrganizationId = response.OrganizationId,
                Code = response.Code,
                AccessPointId = SelectedAccessPoint.Id,
                AccessPointName = SelectedAccessPoint.Name,
                StoreId = SelectedAccessPoint.StoreId,
                StoreName = SelectedAccessPoint.StoreName,
                ZoneId = SelectedAccessPoint.ZoneId,
                ZoneName = SelectedAccessPoint.ZoneName,
                IssuedTo = OtcIssuedTo,
                IssuedToEmail = string.IsNullOrWhiteSpace(OtcEmail) ? null : OtcEmail,
                IssuedToPhone = string.IsNullOrWhiteSpace(OtcPhone) ? null : OtcPhone,
                IssuedBy = AuthService.Instance.CurrentUser?.DisplayName ?? "system",
                IssuedAt = DateTime.UtcNow.ToString("o"),
                ValidFrom = finalValidFrom,
                ValidUntil = finalValidUntil,
                UsageLimit = OtcUsageLimit,
                UsageCount = 0,
                Status = "active",
                Purpose = string.IsNullOrWhiteSpace(OtcPurpose) ? null : OtcPurpose
            };

            // The log entry is written only after this save succeeds, so a failure here also skips
            // the log. Both IDs come from the Unix time in milliseconds, read separately.
            await ApiService.Instance.SaveOneTimeCodeAsync(otcRecord);

            var log = new AccessLogRecord
            {
                Id = $"log-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                OrganizationId = response.OrganizationId,
                AccessPointId = SelectedAccessPoint.Id,
                AccessPointName = SelectedAccessPoint.Name,
                StoreId = SelectedAccessPoint.StoreId,
                StoreName = SelectedAccessPoint.StoreName,
                ZoneId = SelectedAccessPoint.ZoneId,
                ZoneName = SelectedAccessPoint.ZoneName,
                UserName = OtcIssuedTo,
                AccessType = "OTC Issued",
                Method = $"Code: {response.Code}",
                Status = "issued",
                Timestamp = DateTime.UtcNow.ToString("o"),
                Notes = string.IsNullOrWhiteSpace(OtcPurpose) ? $"Issued by {otcRecord.IssuedBy}" : OtcPurpose
            };

            await ApiService.Instance.SaveAccessLogAsync(log);
        }
        catch (Exception ex)
        {
            string friendlyMessage;
            // The first matching case wins. A cast failure is blamed on the start date, and HTTP
            // errors are grouped by status digits found in the message.
            switch (ex)
            {
                case InvalidCastException:
                    friendlyMessage = "The start date could not be processed. Please re-select the date and time and try again.";
                    break;
                // This matches "400" anywhere in the message text, not only a parsed status code.
                case System.Net.Http.HttpRequestException httpEx when httpEx.Message.Contains("400"):
                    friendlyMessage = "The server rejected the request. Please check all fields and try again.";
                    break;
                case System.Net.Http.HttpRequestException httpEx2 when httpEx2.Message.Contains("401") || httpEx2.Message.Contains("403"):
                    friendlyMessage = "You are not authorised to generate codes. Please check your permissions.";
                    break;
                default:
                    // Any other exception shows its own message after SanitiseErrorMessage trims
                    // it.
                    friendlyMessage = $"Failed to generate code: {SanitiseErrorMessage(ex.Message)}";
                    break;
            }
            ErrorMessage = friendlyMessage;
            // The full exception, including its stack trace, goes to the log while the user sees
            // the shorter message.
            AppLog.Instance.Error("OtcCreateViewModel", $"GenerateOtcAsync failed: {ex}");
        }
        finally
        {
            IsGenerating = false;
        }
    }

    [RelayCommand]
    private void GenerateAnother()
    {
        // Only the result flag, the code and the error are reset. The form inputs and the validity
        // strings keep their values for the next code.
        HasGeneratedCode = false;
        GeneratedCode = "";
        ErrorMessage = null;
    }

    [RelayCommand]
    private void Done()
    {
        NavigationService.Instance.GoBack();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel and Done behave the same and both go back one page.
        NavigationService.Instance.GoBack();
    }

    [RelayCommand]
    private async Task CopyCodeAsync(string? code)
    {
        // A null or empty code is ignored.
        if (string.IsNullOrEmpty(code)) return;
        try
        {
            // A clipboard is found only under a classic desktop lifetime with a main window.
            // Otherwise it is null and nothing is copied.
            var topLevel = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow;
            var clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(code);
            }
        }
        catch
        {
            // Ignore clipboard errors on headless
        }
    }

    /// <summary>
    /// Strips .NET type names and stack traces from exception messages so users see
    /// a readable explanation instead of internal technical details.
    /// </summary>
    private static string SanitiseErrorMessage(string raw)
    {
        // Remove common .NET type-name prefixes (e.g. "System.InvalidCastException: ")
        string cleaned = raw;
        // Each prefix is removed wherever it appears in the message, not only at the start.
        foreach (var prefix in new[] { "System.InvalidCastException:", "System.Net.Http.HttpRequestException:", "System.Exception:" })
        {
            cleaned = cleaned.Replace(prefix, "").Trim();
        }

        // Remove anything from "at " onwards (stack trace)
        var stackIndex = cleaned.IndexOf("   at ", StringComparison.Ordinal);
        // A marker at index 0 is not cut, because the check requires a position greater than zero.
        // For example, "Timeout   at X.Y()" becomes "Timeout".
        if (stackIndex > 0)
        {
            cleaned = cleaned[..stackIndex].Trim();
        }

        // A message that ends up empty or only whitespace is replaced with a generic sentence.
        return string.IsNullOrWhiteSpace(cleaned) ? "An unexpected error occurred. Please try again." : cleaned;
    }
}
